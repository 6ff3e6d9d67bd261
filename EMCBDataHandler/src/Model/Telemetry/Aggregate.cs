namespace EMCBDataHandler.Model.Telemetry
{
    /// <summary>
    /// Represents a set of aggregated values.
    /// </summary>
    public class Aggregate
    {
        /// <summary>
        /// Each property defaults to 0 when absent from the JSON, so zero can't be told apart from
        /// a missing value.
        /// </summary>
        public double Min { get; set; }

        public double Max { get; set; }

        public double Avg { get; set; }

        public double Val { get; set; }
    }
}
