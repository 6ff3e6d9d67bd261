using GSF.Configuration;

namespace EMCBDataHandler.Configuration
{
    /// <summary>
    /// The service's settings, read from the configuration file each time they are asked for, so
    /// that changes made by commands or a reload are seen at once.
    /// </summary>
    public class EMCBDataHandlerSettings
    {
        private const string SystemSettings = "systemSettings";
        private const string APIKeys = "apiKeys";

        public EMCBDataHandlerSettings(ConfigurationFile configurationFile)
        {
            ConfigurationFile = configurationFile;

            CategorizedSettingsElementCollection systemSettings = configurationFile.Settings[SystemSettings];
            systemSettings.Add("DefaultCulture", "en-US", "Culture of every thread of the service");
            systemSettings.Add("URL", "http://+:8989/", "URLs the web API listens on, separated by '|'");
            systemSettings.Add("MessageFolder", "Messages", "Folder for the data of received EMCB messages");
        }

        private ConfigurationFile ConfigurationFile { get; }

        public string DefaultCulture => ConfigurationFile.Settings[SystemSettings]["DefaultCulture"].Value;

        public string URL => ConfigurationFile.Settings[SystemSettings]["URL"].Value;

        public string MessageFolder => ConfigurationFile.Settings[SystemSettings]["MessageFolder"].Value;

        /// <summary>
        /// The API keys, each with its secret as base64.
        /// </summary>
        public CategorizedSettingsElementCollection Secrets => ConfigurationFile.Settings[APIKeys];
    }
}
