using System.Text.Json.Serialization;

namespace EMCBDataHandler.Model.Telemetry
{
    /// <summary>
    /// Represents the device telemetry that is sent by Eaton Meters.
    /// </summary>
    public class DeviceTelemetry
    {
        [JsonPropertyName("ts")]
        public int Timestamp { get; set; }

        public int HwSamples { get; set; }

        /// <summary>
        /// Only RSSI and Timestamp are renamed; the remaining names are matched by
        /// System.Text.Json's serializer options.
        /// </summary>
        [JsonPropertyName("rssi")]
        public Aggregate RSSI { get; set; } = new Aggregate();

        public Aggregate DeviceFreeMemory { get; set; } = new Aggregate();

        public Aggregate LightLevel { get; set; } = new Aggregate();
    }
}
