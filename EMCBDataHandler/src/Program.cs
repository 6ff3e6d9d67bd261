/*
 * Starts three long-running parts after wiring them to shared SQLite-backed stores: an AMQP
 * message reader, a timer that refreshes the agent map, and an admin web host. It then keeps the
 * process alive until Ctrl+C. Every store and the reader receive CreateSqliteConnection as a
 * factory rather than as a connection, so each operation can open its own connection to the same
 * database file. The configuration store is seeded before anything reads it. The credential store
 * is built before the agent map and the admin host that depend on it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using EMCBDataHandler.Admin;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using EMCBDataHandler.Util;

namespace EMCBDataHandler
{
    public class Program
    {
        public static async Task Main()
        {
            ConfigurationStore configurationStore = await InitializeConfigurationStore();
            Configurator configurator = new(configurationStore);
            CredentialStore credentialStore = new(CreateSqliteConnection);
            AgentMap agentMap = new(CreateSqliteConnection, credentialStore);

            AMQPReader reader = InitializeAMQPReader(configurator, agentMap);
            EMCBDataHandler.Query.TokenProvider tokenProvider = new(configurator);
            EMCBDataHandler.Query.EMPlatform platform = new(configurator);
            EMCBDataHandler.Timers.AgentMapTimer agentMapTimer = new(credentialStore, configurator, tokenProvider, platform, agentMap);

            IHost adminHost = InitializeAdminHost(credentialStore, configurationStore);

            // The three RunAsync tasks are started without being awaited; Main stays alive only
            // through the exit task source awaited at its end.
            reader.RunAsync();
            agentMapTimer.RunAsync();
            adminHost.RunAsync();

            TaskCompletionSource<object> applicationExitTaskSource = new();

            Console.CancelKeyPress += delegate
            {
                Task stopReader = reader.StopAsync();
                Task stopAgentMapTimer = agentMapTimer.StopAsync();
                Task stopAdminHost = adminHost.StopAsync();

                Task[] tasks = new [] { stopReader, stopAgentMapTimer, stopAdminHost };

                // Waits at most 5000 ms for all three stops together; anything still running after
                // that is reported below instead of holding up exit.
                Task.WaitAll(tasks, 5000);

                if (!stopReader.IsCompleted)
                    Console.WriteLine("AMQPReader did not shut down gracefully");

                if (!stopAgentMapTimer.IsCompleted)
                    Console.WriteLine("AgentMapTimer did not shut down gracefully");

                if (!stopAdminHost.IsCompleted)
                    Console.WriteLine("AdminHost did not shut down gracefully");

                // Completing the source releases the await at the end of Main, which lets the
                // process finish.
                applicationExitTaskSource.SetResult(null);
            };

            await applicationExitTaskSource.Task;
        }

        /// <summary>
        /// Registers each setting name with a default value; the settings page only changes names
        /// that already have a value in the store, so a name not added here cannot be set from the
        /// admin page.
        /// </summary>
        private static async Task<ConfigurationStore> InitializeConfigurationStore()
        {
            ConfigurationStore store = new(CreateSqliteConnection);

            await store.AddAsync("Azure Client ID", string.Empty);
            await store.AddAsync("Azure Client Secret", string.Empty);
            await store.AddAsync("Azure Tenant ID", string.Empty);
            await store.AddAsync("Azure Token URL", "https://login.microsoftonline.com/{tenantID}/oauth2/v2.0/token");
            await store.AddAsync("Data File Name", "{agentID}-{dataType}.{timestamp:yyyyMMddTHHmmss}.{extension}");
            await store.AddAsync("Data Folder Path", "DataFiles/{networkID}-EMCB-{name}/{dataCategory}");
            await store.AddAsync("Eaton Developer Subscription Key", string.Empty);
            await store.AddAsync("EM Platform URL", "https://api.developer.eatonem.com");
            await store.AddAsync("Event Hub Consumer Group", string.Empty);
            await store.AddAsync("IoT Hub Owner Connection String", string.Empty);
            await store.AddAsync("Receiver Max Message Count", "100");
            await store.AddAsync("Service Bus Endpoint Connection String", string.Empty);

            return store;
        }

        private static AMQPReader InitializeAMQPReader(Configurator configurator, AgentMap agentMap)
        {
            EMCBDataProcessor emcbDataProcessor = new EMCBDataProcessor(configurator, agentMap);
            return new AMQPReader(CreateSqliteConnection, configurator, emcbDataProcessor);
        }

        private static IHost InitializeAdminHost(CredentialStore credentialStore, ConfigurationStore configurationStore)
        {
            IHostBuilder builder = Host.CreateDefaultBuilder(Environment.GetCommandLineArgs());

            builder.ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.ConfigureAdmin(credentialStore, configurationStore);
            });

            return builder.Build();
        }
        
        /// <summary>
        /// Returns a new, unopened connection to one database file under the machine-wide
        /// application data folder. CreateDirectory does nothing when the folder already exists, so
        /// calling this once per operation is fine. Callers open and dispose the connection
        /// themselves.
        /// </summary>
        private static SqliteConnection CreateSqliteConnection()
        {
            string commonDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string folderPath = Path.Combine(commonDataFolderPath, "EMCBDataHandler");
            
            Directory.CreateDirectory(folderPath);
            
            string filePath = Path.Combine(folderPath, "testsettings.db");
            string connectionString = "Data Source=" + filePath;
            
            return new SqliteConnection(connectionString);
        }
    }
}
