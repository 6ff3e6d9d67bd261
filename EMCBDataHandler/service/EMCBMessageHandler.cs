using System;
using System.IO;
using System.Text;
using EMCBDataHandler.Configuration;
using EMCBDataHandler.Web.API;

namespace EMCBDataHandler
{
    /// <summary>
    /// Writes the data of each EMCB message as received to its own file in the message folder,
    /// named "&lt;EMCB ID&gt;.&lt;type&gt;.&lt;push ID or UTC time&gt;.json".
    /// </summary>
    public class EMCBMessageHandler : IEMCBMessageHandler
    {
        public EMCBMessageHandler(EMCBDataHandlerSettings settings)
        {
            Settings = settings;
        }

        private EMCBDataHandlerSettings Settings { get; }

        public void HandleWaveform(string emcbID, string pushID, string data) => Write(emcbID, "Waveform", pushID, data);

        public void HandleFastRMS(string emcbID, string pushID, string data) => Write(emcbID, "FastRMS", pushID, data);

        public void HandleIntervalData(string emcbID, string data) => Write(emcbID, "IntervalData", $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}", data);

        private void Write(string emcbID, string type, string id, string data)
        {
            Directory.CreateDirectory(Settings.MessageFolder);
            File.WriteAllText(Path.Combine(Settings.MessageFolder, $"{emcbID}.{type}.{id}.json"), data, new UTF8Encoding(false));
        }
    }
}
