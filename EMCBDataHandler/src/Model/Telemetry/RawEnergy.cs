/*
 * Holds sixteen raw energy values, named Q1 to Q4 with an A or B suffix, plus an optional
 * DeltaTime; MeterTelemetry keeps one of these for totals and one for deltas.
 */
namespace EMCBDataHandler.Model.Telemetry
{
    public class RawEnergy
    {
        public double Q1mJpA { get; set; }

        public double Q2mJpA { get; set; }

        public double Q3mJpA { get; set; }

        public double Q4mJpA { get; set; }

        public double Q1mVARspA { get; set; }

        public double Q2mVARspA { get; set; }

        public double Q3mVARspA { get; set; }

        public double Q4mVARspA { get; set; }

        public double Q1mJpB { get; set; }

        public double Q2mJpB { get; set; }

        public double Q3mJpB { get; set; }

        public double Q4mJpB { get; set; }

        public double Q1mVARspB { get; set; }

        public double Q2mVARspB { get; set; }

        public double Q3mVARspB { get; set; }

        public double Q4mVARspB { get; set; }

        /// <summary>
        /// Nullable, so a record without DeltaTime reads as null, not zero.
        /// </summary>
        public int? DeltaTime { get; set; }
    }
}
