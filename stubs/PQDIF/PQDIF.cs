// Stand-in for the Gemstone.PQDIF members that EMCBDataProcessor calls (the maker's library is not
// served). It keeps what it is given and LogicalWriter writes it out as plain, readable text: it does
// NOT write the IEEE 1159.3 (PQDIF) binary layout, and no PQDIF reader can open its files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gemstone.PQDIF.Physical;

namespace Gemstone.PQDIF
{
    /// <summary>Quantity type tags (identities within this process only, not the standard's).</summary>
    public static class QuantityType
    {
        public static readonly Guid WaveForm = Guid.NewGuid();
    }

    /// <summary>Quantity characteristic tags.</summary>
    public static class QuantityCharacteristic
    {
        public static readonly Guid Instantaneous = Guid.NewGuid();
    }

    /// <summary>Series value type tags.</summary>
    public static class SeriesValueType
    {
        public static readonly Guid Time = Guid.NewGuid();
        public static readonly Guid Val = Guid.NewGuid();

        internal static string ToName(Guid id) => id == Time ? "Time" : id == Val ? "Val" : id.ToString();
    }
}

namespace Gemstone.PQDIF.Physical
{
    public enum CompressionStyle { None, RecordLevel, TotalFile }

    public enum CompressionAlgorithm { None, Zlib, PKZIP }

    public enum PhysicalType { Integer4, Real4 }

    public class ScalarElement
    {
        private decimal m_value;

        public PhysicalType TypeOfValue { get; set; }

        /// <summary>
        /// TypeOfValue is never consulted; the value is kept as a decimal and only printed. The
        /// real ScalarElement stores the value in the named physical type.
        /// </summary>
        public void SetReal4(float value) => m_value = (decimal)value;

        internal decimal Value => m_value;
    }

    public class VectorElement
    {
        private decimal[] m_values = Array.Empty<decimal>();

        public PhysicalType TypeOfValue { get; set; }

        public int Size
        {
            get => m_values.Length;
            set => Array.Resize(ref m_values, value);
        }

        public void SetInt4(int index, int value) => m_values[index] = value;

        internal IReadOnlyList<decimal> Values => m_values;
    }
}

namespace Gemstone.PQDIF.Logical
{
    public enum QuantityMeasured { None, Voltage, Current }

    public enum Phase { None, AN, BN, CN }

    public enum QuantityUnits { None, Seconds, Volts, Amps }

    [Flags]
    public enum StorageMethods { Values = 1, Scaled = 2, Increment = 4 }

    public class ContainerRecord
    {
        public string FileName { get; set; }
        public CompressionStyle CompressionStyle { get; set; }
        public CompressionAlgorithm CompressionAlgorithm { get; set; }

        public static ContainerRecord CreateContainerRecord() => new();
    }

    public class MonitorSettingsRecord
    {
    }

    public class DataSourceRecord
    {
        private DataSourceRecord(string name)
        {
            Name = name;
        }

        public string Name { get; }
        internal List<ChannelDefinition> ChannelDefinitions { get; } = new();

        public static DataSourceRecord CreateDataSourceRecord(string name) => new(name);

        public ChannelDefinition AddNewChannelDefinition()
        {
            ChannelDefinition channelDefinition = new();
            ChannelDefinitions.Add(channelDefinition);
            return channelDefinition;
        }
    }

    public class ChannelDefinition
    {
        public string ChannelName { get; set; }
        public Guid QuantityTypeID { get; set; }
        public QuantityMeasured QuantityMeasured { get; set; }
        public Phase Phase { get; set; }
        internal List<SeriesDefinition> SeriesDefinitions { get; } = new();

        public SeriesDefinition AddNewSeriesDefinition()
        {
            SeriesDefinition seriesDefinition = new();
            SeriesDefinitions.Add(seriesDefinition);
            return seriesDefinition;
        }
    }

    public class SeriesDefinition
    {
        public Guid QuantityCharacteristicID { get; set; }
        public Guid ValueTypeID { get; set; }
        public QuantityUnits QuantityUnits { get; set; }
        public StorageMethods StorageMethodID { get; set; }
    }

    public class ObservationRecord
    {
        private ObservationRecord(DataSourceRecord dataSource)
        {
            DataSource = dataSource;
        }

        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        internal DataSourceRecord DataSource { get; }
        internal List<ChannelInstance> ChannelInstances { get; } = new();

        public static ObservationRecord CreateObservationRecord(DataSourceRecord dataSource, MonitorSettingsRecord settings) => new(dataSource);

        public ChannelInstance AddNewChannelInstance(ChannelDefinition channelDefinition)
        {
            ChannelInstance channelInstance = new(channelDefinition);
            ChannelInstances.Add(channelInstance);
            return channelInstance;
        }
    }

    public class ChannelInstance
    {
        internal ChannelInstance(ChannelDefinition definition)
        {
            Definition = definition;
        }

        internal ChannelDefinition Definition { get; }
        internal List<SeriesInstance> SeriesInstances { get; } = new();

        public SeriesInstance AddNewSeriesInstance()
        {
            SeriesInstance seriesInstance = new();
            SeriesInstances.Add(seriesInstance);
            return seriesInstance;
        }
    }

    public class SeriesInstance
    {
        public VectorElement SeriesValues { get; } = new();
        public ScalarElement SeriesScale { get; set; }
    }

    /// <summary>
    /// Writes each record it is given to the file as text, in order.
    /// </summary>
    public class LogicalWriter : IDisposable
    {
        private readonly StreamWriter m_writer;

        public LogicalWriter(string filePath)
        {
            m_writer = File.CreateText(filePath);
        }

        public void Write(ContainerRecord container)
        {
            // The compression settings are only printed, and the text is never compressed. The
            // real writer compresses records when record-level zlib compression is requested.
            m_writer.WriteLine($"Container: {container.FileName}");
            m_writer.WriteLine($"Compression: {container.CompressionStyle}, {container.CompressionAlgorithm}");
        }

        public void Write(ObservationRecord observation, bool lastRecord)
        {
            m_writer.WriteLine($"Data source: {observation.DataSource.Name}");
            m_writer.WriteLine($"Observation: {observation.Name}");
            m_writer.WriteLine($"Start time: {observation.StartTime:yyyy-MM-dd HH:mm:ss.fff}");

            foreach (ChannelInstance channel in observation.ChannelInstances)
            {
                ChannelDefinition definition = channel.Definition;
                m_writer.WriteLine($"Channel: {definition.ChannelName}; Phase: {definition.Phase}; Quantity: {definition.QuantityMeasured}");

                for (int i = 0; i < channel.SeriesInstances.Count; i++)
                {
                    SeriesInstance series = channel.SeriesInstances[i];
                    SeriesDefinition seriesDefinition = i < definition.SeriesDefinitions.Count ? definition.SeriesDefinitions[i] : new SeriesDefinition();
                    decimal scale = series.SeriesScale?.Value ?? 1M;
                    // Each stored value is multiplied by the scale, or by 1 when none is set,
                    // whatever StorageMethodID says. The Scaled flag is not checked, and Increment
                    // storage is not expanded, although PQDIF encodes such a series differently
                    // from plain values.
                    IEnumerable<string> values = series.SeriesValues.Values.Select(value => (value * scale).ToString("G29", System.Globalization.CultureInfo.InvariantCulture));

                    m_writer.WriteLine($"  Series: {SeriesValueType.ToName(seriesDefinition.ValueTypeID)}; Units: {seriesDefinition.QuantityUnits}; Storage: {seriesDefinition.StorageMethodID}");
                    m_writer.WriteLine($"  Values: {string.Join(",", values)}");
                }
            }

            // Where the record's header links: to the next record, or, for the last one, to none.
            m_writer.WriteLine(lastRecord ? "Next record: none" : "Next record: follows");

            if (lastRecord)
                m_writer.Flush();
        }

        public void Dispose() => m_writer.Dispose();
    }
}
