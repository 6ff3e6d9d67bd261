using System.Text.Json.Serialization;

namespace EMCBDataHandler.Model.Telemetry
{
    /// <summary>
    /// Represents the accelerometer telemetry that is sent by TIDOT Eaton Meters.
    /// </summary>
    public class AccelerometerTelemetry
    {
        /// <summary>
        /// ts is read into an Int32, so a value outside the Int32 range fails deserialization.
        /// </summary>
        [JsonPropertyName("ts")]
        public int Timestamp { get; set; }

        /// <summary>
        /// The X, Y and Z objects start empty, so a missing axis reads as zeros rather than null.
        /// </summary>
        public int HwSamples { get; set; }

        public Aggregate X { get; set; } = new Aggregate();

        public Aggregate Y { get; set; } = new Aggregate();

        public Aggregate Z { get; set; } = new Aggregate();
    }
}
