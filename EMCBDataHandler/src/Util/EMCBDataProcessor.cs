/*
 * Turns packets received from an agent into files on disk. Telemetry packets become two-line CSV
 * files, meter waveform captures become PQDIF files, and error messages become UTF-8 text files.
 * Each public method follows the same sequence: resolve the agent's credential through AgentMap,
 * fix a timestamp, ask Configurator for a folder and a file name for a category ("Telemetry",
 * "Waveform" or "Errors"), create the folder, then write the file. The waveform path builds a
 * PQDIF container and observation in memory, using CreateChannel to define channels on a data
 * source and CreateChannelInstance to fill each channel's time and sample series. The processor
 * keeps no state beyond the two injected services and the epoch constant.
 */
using Gemstone.PQDIF;
using Gemstone.PQDIF.Logical;
using Gemstone.PQDIF.Physical;
using EMCBDataHandler.Model.Telemetry;
using EMCBDataHandler.Model.Waveform;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

#pragma warning disable CS8604

namespace EMCBDataHandler.Util
{
    /// <summary>
    /// Represents an class that processes EMCB packets.
    /// </summary>
    public class EMCBDataProcessor
    {
        #region [ Properties ]

        /// <summary>
        /// Supplies the folder path and the file name for every file written here. It receives the
        /// credential, agent ID, category, subtype, timestamp and, for names, the extension.
        /// </summary>
        private Configurator Configurator { get; }
        /// <summary>
        /// Maps an agent ID to the credential that each method hands to Configurator. It is looked
        /// up once per packet.
        /// </summary>
        private AgentMap AgentMap { get; }
        /// <summary>
        /// Zero point for packet times, which arrive as seconds since this instant. For example, a
        /// Timestamp of 3661 becomes 01:01:01 on this day. The value is built without a
        /// DateTimeKind, so the results carry an unspecified kind.
        /// </summary>
        private DateTime Epoch { get; } = new DateTime(1970, 1, 1);

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// Creates a new instance of the <see cref="EMCBDataProcessor"/> class.
        /// </summary>
        /// <param name="configurator">A configurator.</param>
        /// <param name="agentMap">An agent/credential map.</param>
        public EMCBDataProcessor(Configurator configurator, AgentMap agentMap)
        {
            // References are stored without a null check. A null argument only surfaces at the
            // first call that uses it.
            Configurator = configurator;
            // Shared by every processing method. The instance holds nothing else that changes
            // between calls.
            AgentMap = agentMap;
        }

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Processes <see cref="DeviceTelemetry"/> data from an agent.
        /// </summary>
        /// <param name="agentID">The agent ID.</param>
        /// <param name="deviceTelemetry">The metadata and telemetry.</param>
        /// <param name="cancellationToken">A token for canceling the request.</param>
        /// <returns>Task.</returns>
        public async Task ProcessAsync(string agentID, DeviceTelemetry deviceTelemetry, CancellationToken cancellationToken = default)
        {
            // Resolved first because both Configurator calls below need the credential.
            // Cancellation can end the method here, before any file is touched.
            CredentialStore.Credential credential = await AgentMap.GetAsync(agentID, cancellationToken);
            // The packet's own time, not the arrival time, decides folder and file naming.
            // Replaying an old packet therefore lands in the folder for its original time.
            DateTime timestamp = Epoch.AddSeconds(deviceTelemetry.Timestamp);

            // The subtype is taken from nameof, so renaming the DeviceTelemetry type changes the
            // folder name that Configurator receives.
            string folderPath = await Configurator.GetDataFolderPathAsync(credential, agentID, "Telemetry",
                nameof(DeviceTelemetry), timestamp, cancellationToken);

            // Uses the same timestamp and subtype as the folder call, so the folder and the file
            // name always describe the same packet. "csv" is passed as the extension.
            string fileName = await Configurator.GetDataFileNameAsync(credential, agentID, "Telemetry",
                nameof(DeviceTelemetry), "csv", timestamp, cancellationToken);

            // Only the combined path is opened below. The folder and name are kept separate
            // because the folder must be created on its own first.
            string filePath = Path.Combine(folderPath, fileName);

            // Header names line up with the values array by position. Adding or moving a column
            // means changing both arrays in the same way, because string.Join writes them exactly
            // as given. Fields are not quoted.
            string[] headers = new string[]
            {
                "hwSamples", "ts",
                "deviceFreeMemory.max", "deviceFreeMemory.min", "deviceFreeMemory.avg", "deviceFreeMemory.val",
                "lightLevel.max", "lightLevel.min", "lightLevel.avg", "lightLevel.val",
                "rssi.max", "rssi.min", "rssi.avg", "rssi.val"
            };

            // "0.#####" keeps at most five decimals and drops trailing zeros: 3.1400 becomes
            // "3.14", 2.0 becomes "2", and 0.1234567 becomes "0.12346". Formatting follows the
            // current culture's decimal separator. The ts column drops any fraction of a second.
            string[] values = new string[]
            {
                deviceTelemetry.HwSamples.ToString(),
                timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                deviceTelemetry.DeviceFreeMemory.Max.ToString("0.#####"),
                deviceTelemetry.DeviceFreeMemory.Min.ToString("0.#####"),
                deviceTelemetry.DeviceFreeMemory.Avg.ToString("0.#####"),
                deviceTelemetry.DeviceFreeMemory.Val.ToString("0.#####"),
                deviceTelemetry.LightLevel.Max.ToString("0.#####"),
                deviceTelemetry.LightLevel.Min.ToString("0.#####"),
                deviceTelemetry.LightLevel.Avg.ToString("0.#####"),
                deviceTelemetry.LightLevel.Val.ToString("0.#####"),
                deviceTelemetry.RSSI.Max.ToString("0.#####"),
                deviceTelemetry.RSSI.Min.ToString("0.#####"),
                deviceTelemetry.RSSI.Avg.ToString("0.#####"),
                deviceTelemetry.RSSI.Val.ToString("0.#####")
            };

            // Creates any missing parent folders and does nothing if the folder exists. It must
            // run before the file is opened, or File.CreateText would fail on a new path.
            Directory.CreateDirectory(folderPath);

            // File.CreateText truncates an existing file at this path, so two packets that map to
            // the same name leave only the later one. Disposal at the end of the method flushes
            // both lines.
            await using StreamWriter writer = File.CreateText(filePath);
            // Each file holds exactly one header row followed by one data row. There is no
            // appending across packets.
            await writer.WriteLineAsync(string.Join(',', headers));
            await writer.WriteLineAsync(string.Join(',', values));
        }

        /// <summary>
        /// Processes <see cref="AccelerometerTelemetry"/> data from an agent.
        /// </summary>
        /// <param name="agentID">The agent ID.</param>
        /// <param name="accelerometerTelemetry">The metadata and telemetry.</param>
        /// <param name="cancellationToken">A token for canceling the request.</param>
        /// <returns>Task.</returns>
        public async Task ProcessAsync(string agentID, AccelerometerTelemetry accelerometerTelemetry, CancellationToken cancellationToken = default)
        {
            // Same sequence as the device telemetry method: the credential first, then naming,
            // then the write.
            CredentialStore.Credential credential = await AgentMap.GetAsync(agentID, cancellationToken);
            // The packet's own Timestamp drives naming, as for the other telemetry types.
            DateTime timestamp = Epoch.AddSeconds(accelerometerTelemetry.Timestamp);

            // The subtype comes from nameof(AccelerometerTelemetry), so these files are kept apart
            // from the other telemetry kinds.
            string folderPath = await Configurator.GetDataFolderPathAsync(credential, agentID, "Telemetry",
                nameof(AccelerometerTelemetry), timestamp, cancellationToken);

            string fileName = await Configurator.GetDataFileNameAsync(credential, agentID, "Telemetry",
                nameof(AccelerometerTelemetry), "csv", timestamp, cancellationToken);

            string filePath = Path.Combine(folderPath, fileName);

            // Fourteen columns: the sample count, the time, then max/min/avg/val for each of the
            // X, Y and Z axes, in that order.
            string[] headers = new string[]
            {
                "hwSamples", "ts",
                "x.max", "x.min", "x.avg", "x.val",
                "y.max", "y.min", "y.avg", "y.val",
                "z.max", "z.min", "z.avg", "z.val"
            };

            // Positions must stay matched to the headers above. Each axis contributes its four
            // statistics in the same max, min, avg, val order.
            string[] values = new string[]
            {
                accelerometerTelemetry.HwSamples.ToString(),
                timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                accelerometerTelemetry.X.Max.ToString("0.#####"),
                accelerometerTelemetry.X.Min.ToString("0.#####"),
                accelerometerTelemetry.X.Avg.ToString("0.#####"),
                accelerometerTelemetry.X.Val.ToString("0.#####"),
                accelerometerTelemetry.Y.Max.ToString("0.#####"),
                accelerometerTelemetry.Y.Min.ToString("0.#####"),
                accelerometerTelemetry.Y.Avg.ToString("0.#####"),
                accelerometerTelemetry.Y.Val.ToString("0.#####"),
                accelerometerTelemetry.Z.Max.ToString("0.#####"),
                accelerometerTelemetry.Z.Min.ToString("0.#####"),
                accelerometerTelemetry.Z.Avg.ToString("0.#####"),
                accelerometerTelemetry.Z.Val.ToString("0.#####")
            };

            // The folder is created only after both names have been obtained, so a failed lookup
            // leaves nothing on disk.
            Directory.CreateDirectory(folderPath);

            // An existing file with the same name is overwritten.
            await using StreamWriter writer = File.CreateText(filePath);
            await writer.WriteLineAsync(string.Join(',', headers));
            await writer.WriteLineAsync(string.Join(',', values));
        }

        /// <summary>
        /// Processes <see cref="ThermometerTelemetry"/> data from an agent.
        /// </summary>
        /// <param name="agentID">The agent ID.</param>
        /// <param name="thermometerTelemetry">The metadata and telemetry.</param>
        /// <param name="cancellationToken">A token for canceling the request.</param>
        /// <returns>Task.</returns>
        public async Task ProcessAsync(string agentID, ThermometerTelemetry thermometerTelemetry, CancellationToken cancellationToken = default)
        {
            // Same credential-then-naming sequence as the other telemetry writers.
            CredentialStore.Credential credential = await AgentMap.GetAsync(agentID, cancellationToken);
            DateTime timestamp = Epoch.AddSeconds(thermometerTelemetry.Timestamp);

            string folderPath = await Configurator.GetDataFolderPathAsync(credential, agentID, "Telemetry",
                nameof(ThermometerTelemetry), timestamp, cancellationToken);

            string fileName = await Configurator.GetDataFileNameAsync(credential, agentID, "Telemetry",
                nameof(ThermometerTelemetry), "csv", timestamp, cancellationToken);

            string filePath = Path.Combine(folderPath, fileName);

            // Six columns: one measurement group after the two common ones. The trailing comma
            // inside the initializer is allowed and adds no element.
            string[] headers = new string[]
            {
                "hwSamples", "ts",
                "temperature.max", "temperature.min", "temperature.avg", "temperature.val",
            };

            // Four temperature statistics follow the sample count and time, matching the header
            // order.
            string[] values = new string[]
            {
                thermometerTelemetry.HwSamples.ToString(),
                timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                thermometerTelemetry.Temperature.Max.ToString("0.#####"),
                thermometerTelemetry.Temperature.Min.ToString("0.#####"),
                thermometerTelemetry.Temperature.Avg.ToString("0.#####"),
                thermometerTelemetry.Temperature.Val.ToString("0.#####")
            };

            // The folder is created just before the write, as in the other methods.
            Directory.CreateDirectory(folderPath);

            // One header row and one data row, overwriting any earlier file with the same name.
            await using StreamWriter writer = File.CreateText(filePath);
            await writer.WriteLineAsync(string.Join(',', headers));
            await writer.WriteLineAsync(string.Join(',', values));
        }

        /// <summary>
        /// Processes <see cref="MeterTelemetry"/> data from an agent.
        /// </summary>
        /// <param name="agentID">The agent ID.</param>
        /// <param name="meterTelemetry">The metadata and telemetry.</param>
        /// <param name="cancellationToken">A token for canceling the request.</param>
        /// <returns>Task.</returns>
        public async Task ProcessAsync(string agentID, MeterTelemetry meterTelemetry, CancellationToken cancellationToken = default)
        {
            // The meter packet follows the same credential, naming and write sequence as the
            // smaller telemetry types.
            CredentialStore.Credential credential = await AgentMap.GetAsync(agentID, cancellationToken);
            DateTime timestamp = Epoch.AddSeconds(meterTelemetry.Timestamp);

            string folderPath = await Configurator.GetDataFolderPathAsync(credential, agentID, "Telemetry",
                nameof(MeterTelemetry), timestamp, cancellationToken);

            string fileName = await Configurator.GetDataFileNameAsync(credential, agentID, "Telemetry",
                nameof(MeterTelemetry), "csv", timestamp, cancellationToken);

            string filePath = Path.Combine(folderPath, fileName);

            // Sixty-eight columns: 2 common, 24 for the six measurement groups, 4 for energy, 4
            // plus 1 delta time for energyDelta, 16 for rawEnergy, and 16 plus 1 delta time for
            // rawEnergyDelta. The values array below has the same count and order.
            string[] headers = new string[]
            {
                "hwSamples", "ts",
                "frequency.max", "frequency.min", "frequency.avg", "frequency.val",
                "voltageAN.max", "voltageAN.min", "voltageAN.avg", "voltageAN.val",
                "voltageBN.max", "voltageBN.min", "voltageBN.avg", "voltageBN.val",
                "voltageAB.max", "voltageAB.min", "voltageAB.avg", "voltageAB.val",
                "currentA.max", "currentA.min", "currentA.avg", "currentA.val",
                "currentB.max", "currentB.min", "currentB.avg", "currentB.val",
                "energy.generatedWH", "energy.deliveredWH", "energy.generated", "energy.delivered",
                "energyDelta.generatedWH", "energyDelta.deliveredWH", "energyDelta.generated", "energyDelta.delivered",
                "energyDelta.deltatime",
                "rawEnergy.q1mJpA", "rawEnergy.q2mJpA", "rawEnergy.q3mJpA", "rawEnergy.q4mJpA",
                "rawEnergy.q1mVARspA", "rawEnergy.q2mVARspA", "rawEnergy.q3mVARspA", "rawEnergy.q4mVARspA",
                "rawEnergy.q1mJpB", "rawEnergy.q2mJpB", "rawEnergy.q3mJpB", "rawEnergy.q4mJpB",
                "rawEnergy.q1mVARspB", "rawEnergy.q2mVARspB", "rawEnergy.q3mVARspB", "rawEnergy.q4mVARspB",
                "rawEnergyDelta.q1mJpA", "rawEnergyDelta.q2mJpA", "rawEnergyDelta.q3mJpA", "rawEnergyDelta.q4mJpA",
                "rawEnergyDelta.q1mVARspA", "rawEnergyDelta.q2mVARspA", "rawEnergyDelta.q3mVARspA", "rawEnergyDelta.q4mVARspA",
                "rawEnergyDelta.q1mJpB", "rawEnergyDelta.q2mJpB", "rawEnergyDelta.q3mJpB", "rawEnergyDelta.q4mJpB",
                "rawEnergyDelta.q1mVARspB", "rawEnergyDelta.q2mVARspB", "rawEnergyDelta.q3mVARspB", "rawEnergyDelta.q4mVARspB",
                "rawEnergyDelta.deltaTime"
            };

            // Both DeltaTime fields may be absent. The ?. and ?? pair writes an empty field in
            // that case, so the row keeps all 68 positions. Present delta times use the default
            // ToString instead of the five-decimal format.
            string[] values = new string[]
            {
                meterTelemetry.HwSamples.ToString(),
                timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                meterTelemetry.Frequency.Max.ToString("0.#####"),
                meterTelemetry.Frequency.Min.ToString("0.#####"),
                meterTelemetry.Frequency.Avg.ToString("0.#####"),
                meterTelemetry.Frequency.Val.ToString("0.#####"),
                meterTelemetry.VoltageAN.Max.ToString("0.#####"),
                meterTelemetry.VoltageAN.Min.ToString("0.#####"),
                meterTelemetry.VoltageAN.Avg.ToString("0.#####"),
                meterTelemetry.VoltageAN.Val.ToString("0.#####"),
                meterTelemetry.VoltageBN.Max.ToString("0.#####"),
                meterTelemetry.VoltageBN.Min.ToString("0.#####"),
                meterTelemetry.VoltageBN.Avg.ToString("0.#####"),
                meterTelemetry.VoltageBN.Val.ToString("0.#####"),
                meterTelemetry.VoltageAB.Max.ToString("0.#####"),
                meterTelemetry.VoltageAB.Min.ToString("0.#####"),
                meterTelemetry.VoltageAB.Avg.ToString("0.#####"),
                meterTelemetry.VoltageAB.Val.ToString("0.#####"),
                meterTelemetry.CurrentA.Max.ToString("0.#####"),
                meterTelemetry.CurrentA.Min.ToString("0.#####"),
                meterTelemetry.CurrentA.Avg.ToString("0.#####"),
                meterTelemetry.CurrentA.Val.ToString("0.#####"),
                meterTelemetry.CurrentB.Max.ToString("0.#####"),
                meterTelemetry.CurrentB.Min.ToString("0.#####"),
                meterTelemetry.CurrentB.Avg.ToString("0.#####"),
                meterTelemetry.CurrentB.Val.ToString("0.#####"),
                meterTelemetry.Energy.GeneratedWH.ToString("0.#####"),
                meterTelemetry.Energy.DeliveredWH.ToString("0.#####"),
                meterTelemetry.Energy.Generated.ToString("0.#####"),
                meterTelemetry.Energy.Delivered.ToString("0.#####"),
                meterTelemetry.EnergyDelta.GeneratedWH.ToString("0.#####"),
                meterTelemetry.EnergyDelta.DeliveredWH.ToString("0.#####"),
                meterTelemetry.EnergyDelta.Generated.ToString("0.#####"),
                meterTelemetry.EnergyDelta.Delivered.ToString("0.#####"),
                meterTelemetry.EnergyDelta.DeltaTime?.ToString() ?? string.Empty,
                meterTelemetry.RawEnergy.Q1mJpA.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q2mJpA.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q3mJpA.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q4mJpA.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q1mVARspA.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q2mVARspA.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q3mVARspA.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q4mVARspA.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q1mJpB.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q2mJpB.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q3mJpB.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q4mJpB.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q1mVARspB.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q2mVARspB.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q3mVARspB.ToString("0.#####"),
                meterTelemetry.RawEnergy.Q4mVARspB.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q1mJpA.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q2mJpA.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q3mJpA.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q4mJpA.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q1mVARspA.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q2mVARspA.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q3mVARspA.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q4mVARspA.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q1mJpB.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q2mJpB.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q3mJpB.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q4mJpB.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q1mVARspB.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q2mVARspB.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q3mVARspB.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.Q4mVARspB.ToString("0.#####"),
                meterTelemetry.RawEnergyDelta.DeltaTime?.ToString() ?? string.Empty
            };

            // The folder is created only after every value string has been built. A missing
            // sub-object would throw before anything is written.
            Directory.CreateDirectory(folderPath);

            // This file is overwritten the same way as the other telemetry files.
            await using StreamWriter writer = File.CreateText(filePath);
            await writer.WriteLineAsync(string.Join(',', headers));
            await writer.WriteLineAsync(string.Join(',', values));
        }

        /// <summary>
        /// Processes <see cref="EVSETelemetry"/> data from an agent.
        /// </summary>
        /// <param name="agentID">The agent ID.</param>
        /// <param name="evseTelemetry">The metadata and telemetry.</param>
        /// <param name="cancellationToken">A token for canceling the request.</param>
        /// <returns>Task.</returns>
        public async Task ProcessAsync(string agentID, EVSETelemetry evseTelemetry, CancellationToken cancellationToken = default)
        {
            // Same sequence as the other telemetry writers. Only the columns differ.
            CredentialStore.Credential credential = await AgentMap.GetAsync(agentID, cancellationToken);
            DateTime timestamp = Epoch.AddSeconds(evseTelemetry.Timestamp);

            string folderPath = await Configurator.GetDataFolderPathAsync(credential, agentID, "Telemetry",
                nameof(EVSETelemetry), timestamp, cancellationToken);

            string fileName = await Configurator.GetDataFileNameAsync(credential, agentID, "Telemetry",
                nameof(EVSETelemetry), "csv", timestamp, cancellationToken);

            string filePath = Path.Combine(folderPath, fileName);

            // Ten columns: the two common ones plus numBoots and pilotVoltage statistics. The
            // trailing comma adds no element.
            string[] headers = new string[]
            {
                "hwSamples", "ts",
                "numBoots.max", "numBoots.min", "numBoots.avg", "numBoots.val",
                "pilotVoltage.max", "pilotVoltage.min", "pilotVoltage.avg", "pilotVoltage.val",
            };

            // Boot counts go through the same "0.#####" format as the other statistics, so whole
            // numbers print without decimals.
            string[] values = new string[]
            {
                evseTelemetry.HwSamples.ToString(),
                timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                evseTelemetry.NumBoots.Max.ToString("0.#####"),
                evseTelemetry.NumBoots.Min.ToString("0.#####"),
                evseTelemetry.NumBoots.Avg.ToString("0.#####"),
                evseTelemetry.NumBoots.Val.ToString("0.#####"),
                evseTelemetry.PilotVoltage.Max.ToString("0.#####"),
                evseTelemetry.PilotVoltage.Min.ToString("0.#####"),
                evseTelemetry.PilotVoltage.Avg.ToString("0.#####"),
                evseTelemetry.PilotVoltage.Val.ToString("0.#####")
            };

            // Created just before the write, as in the other telemetry methods.
            Directory.CreateDirectory(folderPath);

            // One header and one data row per file.
            await using StreamWriter writer = File.CreateText(filePath);
            await writer.WriteLineAsync(string.Join(',', headers));
            await writer.WriteLineAsync(string.Join(',', values));
        }

        /// <summary>
        /// Processes <see cref="EVSEMB1Telemetry"/> data from an agent.
        /// </summary>
        /// <param name="agentID">The agent ID.</param>
        /// <param name="evseMB1Telemetry">The metadata and telemetry.</param>
        /// <param name="cancellationToken">A token for canceling the request.</param>
        /// <returns>Task.</returns>
        public async Task ProcessAsync(string agentID, EVSEMB1Telemetry evseMB1Telemetry, CancellationToken cancellationToken = default)
        {
            // Same credential-then-naming sequence as the other telemetry writers.
            CredentialStore.Credential credential = await AgentMap.GetAsync(agentID, cancellationToken);
            DateTime timestamp = Epoch.AddSeconds(evseMB1Telemetry.Timestamp);

            string folderPath = await Configurator.GetDataFolderPathAsync(credential, agentID, "Telemetry",
                nameof(EVSEMB1Telemetry), timestamp, cancellationToken);

            string fileName = await Configurator.GetDataFileNameAsync(credential, agentID, "Telemetry",
                nameof(EVSEMB1Telemetry), "csv", timestamp, cancellationToken);

            string filePath = Path.Combine(folderPath, fileName);

            // Eighteen columns for four supply-voltage groups. The header spells p3v3VDC, while
            // the property read below is P3V3VDC.
            string[] headers = new string[]
            {
                "hwSamples", "ts",
                "n12VDC.max", "n12VDC.min", "n12VDC.avg", "n12VDC.val",
                "p12VDC.max", "p12VDC.min", "p12VDC.avg", "p12VDC.val",
                "p3v3VDC.max", "p3v3VDC.min", "p3v3VDC.avg", "p3v3VDC.val",
                "p5VDC.max", "p5VDC.min", "p5VDC.avg", "p5VDC.val"
            };

            // Values follow the header order group by group: N12VDC, P12VDC, P3V3VDC, then P5VDC.
            string[] values = new string[]
            {
                evseMB1Telemetry.HwSamples.ToString(),
                timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                evseMB1Telemetry.N12VDC.Max.ToString("0.#####"),
                evseMB1Telemetry.N12VDC.Min.ToString("0.#####"),
                evseMB1Telemetry.N12VDC.Avg.ToString("0.#####"),
                evseMB1Telemetry.N12VDC.Val.ToString("0.#####"),
                evseMB1Telemetry.P12VDC.Max.ToString("0.#####"),
                evseMB1Telemetry.P12VDC.Min.ToString("0.#####"),
                evseMB1Telemetry.P12VDC.Avg.ToString("0.#####"),
                evseMB1Telemetry.P12VDC.Val.ToString("0.#####"),
                evseMB1Telemetry.P3V3VDC.Max.ToString("0.#####"),
                evseMB1Telemetry.P3V3VDC.Min.ToString("0.#####"),
                evseMB1Telemetry.P3V3VDC.Avg.ToString("0.#####"),
                evseMB1Telemetry.P3V3VDC.Val.ToString("0.#####"),
                evseMB1Telemetry.P5VDC.Max.ToString("0.#####"),
                evseMB1Telemetry.P5VDC.Min.ToString("0.#####"),
                evseMB1Telemetry.P5VDC.Avg.ToString("0.#####"),
                evseMB1Telemetry.P5VDC.Val.ToString("0.#####")
            };

            // The folder is created just before the write.
            Directory.CreateDirectory(folderPath);

            // Overwrites any earlier file at the same path.
            await using StreamWriter writer = File.CreateText(filePath);
            await writer.WriteLineAsync(string.Join(',', headers));
            await writer.WriteLineAsync(string.Join(',', values));
        }

        /// <summary>
        /// Processes <see cref="MeterWaveform"/> data from an agent.
        /// </summary>
        /// <param name="agentID">The agent ID.</param>
        /// <param name="meterWaveform">The metadata and telemetry.</param>
        /// <param name="cancellationToken">A token for canceling the request.</param>
        /// <returns>Task.</returns>
        public async Task ProcessAsync(string agentID, MeterWaveform meterWaveform, CancellationToken cancellationToken = default)
        {
            // The credential is needed for naming only. It plays no part in the PQDIF content.
            CredentialStore.Credential credential = await AgentMap.GetAsync(agentID, cancellationToken);
            // Naming uses the end of the capture window, not its start. The start is derived
            // separately for the observation below.
            DateTime timestamp = Epoch.AddSeconds(meterWaveform.CaptureWindowEndTime);

            // Waveform files go under the "Waveform" category with the "pqd" extension, apart from
            // the CSV telemetry.
            string folderPath = await Configurator.GetDataFolderPathAsync(credential, agentID, "Waveform",
                nameof(MeterWaveform), timestamp, cancellationToken);

            string fileName = await Configurator.GetDataFileNameAsync(credential, agentID, "Waveform",
                nameof(MeterWaveform), "pqd", timestamp, cancellationToken);

            string filePath = Path.Combine(folderPath, fileName);

            // Create new container and set its compression options
            ContainerRecord container = ContainerRecord.CreateContainerRecord();
            // Only the bare file name is stored in the container record, never the folder path.
            container.FileName = Path.GetFileName(filePath);
            // Compression is applied per record, and the next line selects zlib as the algorithm
            // for those records.
            container.CompressionStyle = CompressionStyle.RecordLevel;
            // Must be set before the container is written, since the writer compresses the records
            // that follow using these settings.
            container.CompressionAlgorithm = CompressionAlgorithm.Zlib;

            // Create a new PQDIF data source and observation.
            DataSourceRecord dataSourceRecord = DataSourceRecord.CreateDataSourceRecord(agentID);
            // The data source is named after the agent ID. Every channel definition created below
            // is attached to it.
            ObservationRecord observationRecord = ObservationRecord.CreateObservationRecord(dataSourceRecord, null);
            // The start is the capture end minus SampleDeltaMS × NumSamples milliseconds. For
            // example, an end of 100 s with 2 ms spacing and 500 samples gives a start 1000 ms
            // earlier, at 99 s.
            observationRecord.StartTime = Epoch.AddSeconds(meterWaveform.CaptureWindowEndTime).AddMilliseconds(-meterWaveform.SampleDeltaMS * meterWaveform.NumSamples);
            // The name shows the start time to the millisecond, then the trigger text. For
            // example: "…12:00:00.250, Trigger: X".
            observationRecord.Name = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}, Trigger: {1}", observationRecord.StartTime, meterWaveform.ShortestTrigger);

            // Create PQDIF channel definitions and instances
            ChannelDefinition channelDefinitionV1 = CreateChannel(dataSourceRecord, QuantityMeasured.Voltage, Phase.AN);
            ChannelDefinition channelDefinitionV2 = CreateChannel(dataSourceRecord, QuantityMeasured.Voltage, Phase.BN);
            ChannelDefinition channelDefinitionI1 = CreateChannel(dataSourceRecord, QuantityMeasured.Current, Phase.AN);
            ChannelDefinition channelDefinitionI2 = CreateChannel(dataSourceRecord, QuantityMeasured.Current, Phase.BN);
            // Each instance pairs a definition with its own raw sample array. All four share the
            // same sample spacing, so the arrays are expected to describe the same time axis.
            CreateChannelInstance(observationRecord, channelDefinitionV1, meterWaveform.Data.V1, meterWaveform.SampleDeltaMS);
            CreateChannelInstance(observationRecord, channelDefinitionV2, meterWaveform.Data.V2, meterWaveform.SampleDeltaMS);
            CreateChannelInstance(observationRecord, channelDefinitionI1, meterWaveform.Data.I1, meterWaveform.SampleDeltaMS);
            CreateChannelInstance(observationRecord, channelDefinitionI2, meterWaveform.Data.I2, meterWaveform.SampleDeltaMS);

            // The whole observation is built in memory before the folder or the file is created.
            Directory.CreateDirectory(folderPath);

            // Write the container to file system
            using LogicalWriter writer = new LogicalWriter(filePath);
            // The container record is written before the observation, because a PQDIF file opens
            // with its container; the observation is the file's last record.
            writer.Write(container);
            // The second argument marks this observation as the final record in the file. No
            // further records may follow it.
            writer.Write(observationRecord, true);
        }

        /// <summary>
        /// Processes error messages from an agent.
        /// </summary>
        /// <param name="agentID">The agent ID for the device.</param>
        /// <param name="message">The error message that was returned from the device.</param>
        /// <param name="cancellationToken">A token for canceling the request.</param>
        /// <returns>Task.</returns>
        public async Task ProcessErrorAsync(string agentID, string message, CancellationToken cancellationToken = default)
        {
            // Uses the same credential lookup as the packet processors.
            CredentialStore.Credential credential = await AgentMap.GetAsync(agentID, cancellationToken);
            // Errors carry no packet time, so local wall-clock time at receipt decides the folder
            // and the file name.
            DateTime timestamp = DateTime.Now;

            // Errors use the fixed category "Errors" and subtype "Error" instead of a type name.
            string folderPath = await Configurator.GetDataFolderPathAsync(credential, agentID, "Errors",
                "Error", timestamp, cancellationToken);

            string fileName = await Configurator.GetDataFileNameAsync(credential, agentID, "Errors",
                "Error", "txt", timestamp, cancellationToken);

            string filePath = Path.Combine(folderPath, fileName);

            // false means no byte order mark, so the file begins directly with the message bytes.
            UTF8Encoding utf8 = new(false);

            // Created before File.Create, which cannot make missing folders.
            Directory.CreateDirectory(folderPath);

            using Stream stream = File.Create(filePath);
            using TextWriter writer = new StreamWriter(stream, utf8);
            // The message is written verbatim with no trailing newline. Disposal runs in reverse
            // declaration order, so the writer flushes into the stream before the stream closes.
            await writer.WriteAsync(message);
        }

        /// <summary>
        /// Adds one waveform channel definition to the data source and returns it for
        /// CreateChannelInstance. Each definition holds two series, time first and samples second.
        /// Voltage and current on phases AN, BN and CN get short names such as "VBN" or "IA". Any
        /// other combination falls back to the two enum names joined by a space.
        /// </summary>
        private ChannelDefinition CreateChannel(DataSourceRecord dataSourceRecord, QuantityMeasured quantityMeasured, Phase phase)
        {
            // Set channel name and aggregate unit according to quantityMeasured and phase
            string channelName;

            // An outer switch on the quantity and an inner switch on the phase pick the name.
            // Current on Phase.AN becomes "IA", with no N in the name.
            switch (quantityMeasured) {
                case QuantityMeasured.Voltage:
                    switch (phase) {
                        case Phase.AN:
                            channelName = "VAN";
                            break;
                        case Phase.BN:
                            channelName = "VBN";
                            break;
                        case Phase.CN:
                            channelName = "VCN";
                            break;
                        default:
                            channelName = $"{quantityMeasured} {phase}";
                            break;
                    }
                    break;
                case QuantityMeasured.Current:
                    switch (phase) {
                        case Phase.AN:
                            channelName = "IA";
                            break;
                        case Phase.BN:
                            channelName = "IB";
                            break;
                        case Phase.CN:
                            channelName = "IC";
                            break;
                        default:
                            channelName = $"{quantityMeasured} {phase}";
                            break;
                    }
                    break;
                default:
                    channelName = $"{quantityMeasured} {phase}";
                    break;
            }

            // Sets the unit for the sample series only. The time series is always in seconds, and
            // quantities other than voltage or current get QuantityUnits.None.
            QuantityUnits aggregateUnit = quantityMeasured switch {
                QuantityMeasured.Voltage => QuantityUnits.Volts,
                QuantityMeasured.Current => QuantityUnits.Amps,
                _ => QuantityUnits.None
            };

            // Create a channel definition with time and waveform series details
            ChannelDefinition channelDefinition = dataSourceRecord.AddNewChannelDefinition();
            // The name computed above is what readers of the file display for the channel.
            channelDefinition.ChannelName = channelName;
            // Marks the channel as waveform data, which matches the sample-by-sample time series
            // defined below.
            channelDefinition.QuantityTypeID = QuantityType.WaveForm;
            channelDefinition.QuantityMeasured = quantityMeasured;
            channelDefinition.Phase = phase;

            // The time series definition is added first. CreateChannelInstance adds its series
            // instances in the same order, time then samples, so the two lists line up by
            // position.
            SeriesDefinition timeDetailsSeries = channelDefinition.AddNewSeriesDefinition();
            timeDetailsSeries.QuantityCharacteristicID = QuantityCharacteristic.Instantaneous;
            timeDetailsSeries.ValueTypeID = SeriesValueType.Time;
            timeDetailsSeries.QuantityUnits = QuantityUnits.Seconds;
            // Scaled plus Increment: the time instance stores a compact description of evenly
            // spaced steps instead of one value per sample, and its scale converts the steps to
            // seconds.
            timeDetailsSeries.StorageMethodID = StorageMethods.Scaled | StorageMethods.Increment;

            // The second series holds the sample values themselves.
            SeriesDefinition waveformSeries = channelDefinition.AddNewSeriesDefinition();
            waveformSeries.QuantityCharacteristicID = QuantityCharacteristic.Instantaneous;
            waveformSeries.ValueTypeID = SeriesValueType.Val;
            waveformSeries.QuantityUnits = aggregateUnit;
            // Values plus Scaled: every sample is stored explicitly as an integer and multiplied
            // by the instance's scale when read.
            waveformSeries.StorageMethodID = StorageMethods.Values | StorageMethods.Scaled;

            return channelDefinition;
        }

        /// <summary>
        /// Fills one channel's data for the observation. The time series is a three-integer
        /// increment description scaled by the sample spacing in seconds, and the sample series is
        /// the raw integers scaled by 0.001. The series must be added in the same order as the
        /// definitions made by CreateChannel.
        /// </summary>
        private void CreateChannelInstance(ObservationRecord observationRecord, ChannelDefinition channelDefinition, int[] data, int sampleDeltaMS)
        {
            // Ties the instance to its definition, which supplies the storage methods and units
            // for the series filled below.
            ChannelInstance channelInstance = observationRecord.AddNewChannelInstance(channelDefinition);

            // The following is necessary to format the data correctly for the standard:
            #region 

            SeriesInstance timeDetails = channelInstance.AddNewSeriesInstance();
            // Time data is stored as four-byte integers, matching the three integers set below.
            timeDetails.SeriesValues.TypeOfValue = PhysicalType.Integer4;
            // Three entries describe one run of evenly spaced points.
            timeDetails.SeriesValues.Size = 3;

            // One run follows; the next entries give its point count and its step.
            timeDetails.SeriesValues.SetInt4(0, 1);
            // The run has as many points as there are samples. For example, 500 samples give 500
            // time points.
            timeDetails.SeriesValues.SetInt4(1, data.Length);
            // Each point advances by 1 before scaling. The scale set below turns one step into one
            // sample interval.
            timeDetails.SeriesValues.SetInt4(2, 1);
            timeDetails.SeriesScale = new ScalarElement {
                TypeOfValue = PhysicalType.Real4
            };
            // The division uses a float literal so millisecond spacing becomes fractional seconds.
            // For example, 2 ms becomes 0.002, so 500 steps span 1 second. Integer division would
            // give 0.
            timeDetails.SeriesScale.SetReal4(sampleDeltaMS / 1000.0F);

            SeriesInstance waveformSeries = channelInstance.AddNewSeriesInstance();
            // Samples are stored as four-byte integers, the same as the incoming array.
            waveformSeries.SeriesValues.TypeOfValue = PhysicalType.Integer4;
            // The size is set before the loop so that indices 0 through Length − 1 exist for
            // SetInt4.
            waveformSeries.SeriesValues.Size = data.Length;
            // Copies each raw sample unchanged. Conversion to physical units happens only through
            // the scale.
            for (int x = 0; x < data.Length; x++)
                waveformSeries.SeriesValues.SetInt4(x, data[x]);
            // The same 0.001 scale is applied to all four channels, voltage included. A raw 1500
            // reads back as 1.5.
            waveformSeries.SeriesScale = new ScalarElement {
                TypeOfValue = PhysicalType.Real4
            };

            // Account for mA to A conversion factor
            waveformSeries.SeriesScale.SetReal4(0.001F);

            #endregion
        }

        #endregion
    }
}
