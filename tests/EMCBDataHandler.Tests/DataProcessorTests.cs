using System.IO;
using System.Threading.Tasks;
using EMCBDataHandler.Model.Waveform;
using EMCBDataHandler.Util;
using Xunit;

namespace EMCBDataHandler.Tests
{
    public class DataProcessorTests
    {
        [Fact]
        public async Task WaveformFileHoldsTheChannelsScaledToVoltsAndAmps()
        {
            using TestDatabase database = new();
            ConfigurationStore settings = new(database.CreateConnection);
            await settings.AddAsync(Configurator.DataFolderPath, Path.Combine(database.Folder, "{dataCategory}"));
            await settings.AddAsync(Configurator.DataFileName, "{agentID}-{dataType}.{timestamp:yyyyMMddTHHmmss}.{extension}");
            CredentialStore credentials = new(database.CreateConnection);
            EMCBDataProcessor processor = new(new Configurator(settings), new AgentMap(database.CreateConnection, credentials));

            MeterWaveform waveform = new()
            {
                CaptureWindowEndTime = 100,
                SampleDeltaMS = 2,
                NumSamples = 3,
                ShortestTrigger = "RMS",
                Data = new Waveform { V1 = new[] { 120000, -1500, 0 }, I1 = new[] { 2500 } }
            };

            await processor.ProcessAsync("agent-1", waveform);

            string text = File.ReadAllText(Path.Combine(database.Folder, "Waveform", "agent-1-MeterWaveform.19700101T000140.pqd"));
            Assert.Contains("Observation: 1970-01-01 00:01:39.994, Trigger: RMS", text);
            Assert.Contains("Channel: VAN; Phase: AN; Quantity: Voltage", text);
            Assert.Contains("Values: 120,-1.5,0", text);
            Assert.Contains("Channel: IA; Phase: AN; Quantity: Current", text);
            Assert.Contains("Values: 2.5", text);
        }
    }
}
