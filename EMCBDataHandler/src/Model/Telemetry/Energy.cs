namespace EMCBDataHandler.Model.Telemetry
{
    /// <summary>
    /// Represents the energy measurements of Eaton Meters.
    /// </summary>
    public class Energy
    {
        /// <summary>
        /// All doubles default to 0 when a field is missing.
        /// </summary>
        public double GeneratedWH { get; set; }

        public double DeliveredWH { get; set; }

        public double Generated { get; set; }

        public double Delivered { get; set; }

        /// <summary>
        /// Nullable, so a missing DeltaTime stays null rather than becoming 0.
        /// </summary>
        public int? DeltaTime { get; set; }
    }
}
