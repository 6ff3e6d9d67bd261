using System.Text.Json.Serialization;

namespace EMCBDataHandler.Model.Telemetry
{
    /// <summary>
    /// Represents the thermometer telemetry that is sent by Eaton Meters.
    /// </summary>
    public class ThermometerTelemetry
    {
        /// <summary>
        /// ts maps to Timestamp, which must fit in Int32.
        /// </summary>
        [JsonPropertyName("ts")]
        public int Timestamp { get; set; }

        public int HwSamples { get; set; }

        public Aggregate Temperature { get; set; } = new Aggregate();
    }
}
