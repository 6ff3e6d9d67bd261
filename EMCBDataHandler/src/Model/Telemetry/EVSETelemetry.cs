using System.Text.Json.Serialization;

namespace EMCBDataHandler.Model.Telemetry
{
    /// <summary>
    /// Represents the EVSE telemetry that is sent by Eaton Meters.
    /// </summary>
    public class EVSETelemetry
    {
        /// <summary>
        /// ts maps to Timestamp; other property names rely on the serializer's matching.
        /// </summary>
        [JsonPropertyName("ts")]
        public int Timestamp { get; set; }

        public int HwSamples { get; set; }

        /// <summary>
        /// NumBoots comes as an Aggregate like the other readings.
        /// </summary>
        public Aggregate NumBoots { get; set; } = new Aggregate();

        public Aggregate PilotVoltage { get; set; } = new Aggregate();
    }
}
