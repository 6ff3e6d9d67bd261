using System.Text.Json.Serialization;

namespace EMCBDataHandler.Model.Telemetry
{
    /// <summary>
    /// Represents the EVSE MB1 telemetry that is sent by Eaton Meters.
    /// </summary>
    public class EVSEMB1Telemetry
    {
        /// <summary>
        /// Timestamp is an Int32, so a ts value outside the Int32 range fails deserialization.
        /// </summary>
        [JsonPropertyName("ts")]
        public int Timestamp { get; set; }

        public int HwSamples { get; set; }

        /// <summary>
        /// Each rail starts as an empty Aggregate, so a missing rail reads as zeros.
        /// </summary>
        public Aggregate N12VDC { get; set; } = new Aggregate();

        public Aggregate P12VDC { get; set; } = new Aggregate();

        public Aggregate P3V3VDC { get; set; } = new Aggregate();

        public Aggregate P5VDC { get; set; } = new Aggregate();
    }
}
