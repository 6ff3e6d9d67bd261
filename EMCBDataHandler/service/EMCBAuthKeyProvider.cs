/*
 * Keeps the API keys as the names of the settings in the apiKeys category of the service's
 * settings, each value holding that key's secret in base64. GetSecret gives null for a null key or
 * an absent entry and decodes the stored value otherwise. PutSecret removes any entry for the key
 * before adding the new one, and GetAPIKeys lists the names in the collection's order.
 */
using System;
using System.Linq;
using EMCBDataHandler.Configuration;
using EMCBDataHandler.Web.API.Authentication;
using GSF.Configuration;

namespace EMCBDataHandler
{
    /// <summary>
    /// Keeps the API keys and their secrets in the service's settings.
    /// </summary>
    public class EMCBAuthKeyProvider : IEMCBAuthKeyProvider
    {
        public EMCBAuthKeyProvider(EMCBDataHandlerSettings settings)
        {
            Settings = settings;
        }

        private EMCBDataHandlerSettings Settings { get; }

        public string[] GetAPIKeys() => Settings.Secrets.Select(secret => secret.Name).ToArray();

        /// <summary>
        /// Null for an unknown API key.
        /// </summary>
        public byte[] GetSecret(string apiKey)
        {
            CategorizedSettingsElement secret = apiKey is null ? null : Settings.Secrets[apiKey];
            return secret is null ? null : Convert.FromBase64String(secret.Value);
        }

        public void PutSecret(string apiKey, byte[] secret)
        {
            Settings.Secrets.Remove(apiKey);
            Settings.Secrets.Add(apiKey, Convert.ToBase64String(secret), "Secret of an EMCB API key (base64)");
        }

        public void RemoveSecret(string apiKey) => Settings.Secrets.Remove(apiKey);
    }
}
