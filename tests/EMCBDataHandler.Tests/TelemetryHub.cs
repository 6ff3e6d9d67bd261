using System;
using System.IO;
using System.Threading.Tasks;
using EMCBDataHandler.Util;
using EventHubStandIn;
using Xunit;

namespace EMCBDataHandler.Tests
{
    /// <summary>
    /// The Event Hubs stand-in on a free loopback port, reading messages from a folder, and the
    /// settings that point the reader at it and write data files under the test's folder.
    /// </summary>
    public sealed class TelemetryHub : IDisposable
    {
        private int m_messageCount;

        public TelemetryHub(TestDatabase database)
        {
            Database = database;
            MessageFolder = Path.Combine(database.Folder, "messages");
            DataFolder = Path.Combine(database.Folder, "DataFiles");
            Directory.CreateDirectory(MessageFolder);

            Port = TestDatabase.FreePort();
            Server = new EventHubServer(Port, MessageFolder);
            Settings = new ConfigurationStore(database.CreateConnection);
            Credentials = new CredentialStore(database.CreateConnection);
            AgentMap = new AgentMap(database.CreateConnection, Credentials);
        }

        public TestDatabase Database { get; }
        public string MessageFolder { get; }
        public string DataFolder { get; }
        public int Port { get; }
        public EventHubServer Server { get; }
        public ConfigurationStore Settings { get; }
        public CredentialStore Credentials { get; }
        public AgentMap AgentMap { get; }

        public async Task UseDefaultSettingsAsync(string fileName = "{agentID}-{dataType}.{timestamp:yyyyMMddTHHmmss}.{extension}")
        {
            await Settings.AddAsync(Configurator.ServiceBusEndpointConnectionString,
                $"Endpoint=sb://127.0.0.1:{Port};SharedAccessKeyName=local;SharedAccessKey=local;EntityPath=telemetry;UseDevelopmentEmulator=true");
            await Settings.AddAsync(Configurator.EventHubConsumerGroup, "$Default");
            await Settings.AddAsync(Configurator.ReceiverMaxMessageCount, "100");
            await Settings.AddAsync(Configurator.DataFolderPath, Path.Combine(DataFolder, "{networkID}-EMCB-{name}", "{dataCategory}"));
            await Settings.AddAsync(Configurator.DataFileName, fileName);
        }

        /// <summary>
        /// Joined as Program.InitializeAMQPReader joins it.
        /// </summary>
        public AMQPReader CreateReader()
        {
            Configurator configurator = new(Settings);
            return new AMQPReader(Database.CreateConnection, configurator, new EMCBDataProcessor(configurator, AgentMap));
        }

        public void Send(string message) => File.WriteAllText(Path.Combine(MessageFolder, $"{++m_messageCount:D4}.json"), message);

        /// <summary>
        /// Waits up to 30 seconds for the one file that matches the pattern in a folder under the
        /// data folder, and returns its text.
        /// </summary>
        public async Task<string> ReadWhenWrittenAsync(string folder, string pattern)
        {
            string folderPath = Path.Combine(DataFolder, folder);

            for (int i = 0; i < 300 && !(Directory.Exists(folderPath) && Directory.GetFiles(folderPath, pattern).Length > 0); i++)
                await Task.Delay(100);

            await Task.Delay(200);
            return File.ReadAllText(Assert.Single(Directory.GetFiles(folderPath, pattern)));
        }

        /// <summary>
        /// Waits up to 5 seconds for the stand-in to see every connection that carried a receiver
        /// closed, and returns how many are still open.
        /// </summary>
        public async Task<int> OpenConnectionsAfterStopAsync()
        {
            for (int i = 0; i < 50 && Server.OpenConnections > 0; i++)
                await Task.Delay(100);

            return Server.OpenConnections;
        }

        public void Dispose() => Server.Dispose();
    }
}
