/*
 * Holds one meter telemetry record as read from JSON: a timestamp and sample count, aggregates for
 * frequency, voltages and currents, and energy and raw energy readings, each with a matching
 * delta.
 */
using System.Text.Json.Serialization;

namespace EMCBDataHandler.Model.Telemetry
{
    /// <summary>
    /// Represents the meter telemetry that is sent by Eaton Meters.
    /// </summary>
    public class MeterTelemetry
    {
        /// <summary>
        /// Maps the JSON name "ts" onto Timestamp.
        /// </summary>
        [JsonPropertyName("ts")]
        public int Timestamp { get; set; }

        public int HwSamples { get; set; }

        public Aggregate Frequency { get; set; } = new Aggregate();

        public Aggregate VoltageAN { get; set; } = new Aggregate();

        public Aggregate VoltageBN { get; set; } = new Aggregate();

        public Aggregate VoltageAB { get; set; } = new Aggregate();

        public Aggregate CurrentA { get; set; } = new Aggregate();

        public Aggregate CurrentB { get; set; } = new Aggregate();

        /// <summary>
        /// Each object property starts as an empty instance, so a record whose JSON lacks that part
        /// reads as zeros rather than null.
        /// </summary>
        public Energy Energy { get; set; } = new Energy();

        public Energy EnergyDelta { get; set; } = new Energy();

        public RawEnergy RawEnergy { get; set; } = new RawEnergy();

        public RawEnergy RawEnergyDelta { get; set; } = new RawEnergy();
    }
}
