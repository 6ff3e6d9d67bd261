using System.Text.Json.Serialization;

namespace EMCBDataHandler.Model.Waveform
{
    public class MeterWaveform
    {
        // The waveform data. Not all devices will report all of these fields.
        public Waveform Data { get; set; } = new Waveform();

        // The sample window size in milliseconds. If this is value is 200, it represents 200 milliseconds for each waveform record.
        public int CaptureWindowEndTime { get; set; } 

        // The millisecond time gap between the start of each waveform record. 
        public int SampleDeltaMS { get; set; }

        // The total number of samples taken. For 200 samples taken with a 29 millisecond time gap, the CaptureWindowEndTime is 5800 with
        // 200 samples and a SampleDeltaMS of 29.
        public int NumSamples { get; set; }

        // The shortest trigger duration (usually "RMS", not "Event"). 
        public string ShortestTrigger { get; set; } = string.Empty;

        // The triggers that triggered the waveform capture.
        public string[] Triggers { get; set; } = new string[0];

        // The duration of the trigger sequence.
        public int TriggerWindowDurationMS { get; set; }

        // Time in milliseconds from the beginning of the capture until the first transition after trigger.
        public int TimeAfterTriggerMS { get; set; }
    }

    public class Waveform
    {
        /// <summary>
        /// Each array is one channel, mapped from the short JSON names; a channel the device omits
        /// stays an empty array, not null.
        /// </summary>
        [JsonPropertyName("mVp0")]
        public int[] V1 { get; set; } = new int[0];

        [JsonPropertyName("mVp1")]
        public int[] V2 { get; set; } = new int[0];

        [JsonPropertyName("mAp0")]
        public int[] I1 { get; set; } = new int[0];

        [JsonPropertyName("mAp1")]
        public int[] I2 { get; set; } = new int[0];
    }
}
