using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EMCBDataHandler.Util
{
    /// <summary>
    /// Represents a utility for reading application configuration.
    /// </summary>
    public class Configurator
    {
        #region [ Constants ]

        /// <summary>
        /// Application setting name for the Eaton developer subscription key.
        /// </summary>
        public const string EatonDeveloperSubscriptionKey = "Eaton Developer Subscription Key";

        /// <summary>
        /// Application setting name for the EM Platform API's base URL.
        /// </summary>
        public const string EMPlatformURL = "EM Platform URL";

        /// <summary>
        /// Application setting name for the Azure client identifier.
        /// </summary>
        public const string AzureClientID = "Azure Client ID";

        /// <summary>
        /// Application setting name for the Azure client secret.
        /// </summary>
        public const string AzureClientSecret = "Azure Client Secret";

        /// <summary>
        /// Application setting name for the Azure tenant identifier.
        /// </summary>
        public const string AzureTenantID = "Azure Tenant ID";

        /// <summary>
        /// Application setting name for the Azure token URL.
        /// </summary>
        public const string AzureTokenURL = "Azure Token URL";

        /// <summary>
        /// App configuration name for the Event Hub consumer group.
        /// </summary>
        public const string EventHubConsumerGroup = "Event Hub Consumer Group";

        /// <summary>
        /// App configuration name for the IoT Hub owner connection string.
        /// </summary>
        public const string IoTHubOwnerConnectionString = "IoT Hub Owner Connection String";

        /// <summary>
        /// App configuration name for the Service Bus endpoint connection string.
        /// </summary>
        public const string ServiceBusEndpointConnectionString = "Service Bus Endpoint Connection String";

        /// <summary>
        /// App configuration name for the receiver max message count.
        /// </summary>
        public const string ReceiverMaxMessageCount = "Receiver Max Message Count";

        /// <summary>
        /// Application setting name for the data folder path.
        /// </summary>
        public const string DataFolderPath = "Data Folder Path";

        /// <summary>
        /// Application setting name for the data file name.
        /// </summary>
        public const string DataFileName = "Data File Name";

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// Initializes a new instance of the <see cref="Configurator"/> class.
        /// </summary>
        /// <param name="store">The configuration store to be used.</param>
        public Configurator(ConfigurationStore store)
        {
            Store = store;
        }

        #endregion

        #region [ Properties ]

        /// <summary>
        /// Gets the configuration store used by this object.
        /// </summary>
        private ConfigurationStore Store { get; }

        #endregion
        #region [ Methods ]

        /// <summary>
        /// Gets the Azure client identifier setting, asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<string> GetAzureClientIDAsync(CancellationToken cancellationToken = default)
        {
            // A missing setting is returned as an empty string rather than null.
            return await Store.GetAsync(AzureClientID, cancellationToken) ?? string.Empty;
        }

        /// <summary>
        /// Gets the Azure client secret setting, asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<string> GetAzureClientSecretAsync(CancellationToken cancellationToken = default)
        {
            return await Store.GetAsync(AzureClientSecret, cancellationToken) ?? string.Empty;
        }

        /// <summary>
        /// Gets the Azure tenant identifier setting, asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<string> GetAzureTenantIDAsync(CancellationToken cancellationToken = default)
        {
            return await Store.GetAsync(AzureTenantID, cancellationToken) ?? string.Empty;
        }

        /// <summary>
        /// Gets the Azure token URL setting, asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<string> GetAzureTokenURLAsync(CancellationToken cancellationToken = default)
        {
            string format = await Store.GetAsync(AzureTokenURL, cancellationToken) ?? string.Empty;
            // The tenant ID is available to the token URL template as the {tenantID} placeholder.
            string tenantID = await GetAzureTenantIDAsync(cancellationToken);
            return Interpolate(format, new { tenantID });
        }

        /// <summary>
        /// Gets the data file name, asynchronously.
        /// </summary>
        /// <param name="credential">The credential used to access the data.</param>
        /// <param name="agentID">The unique identifier associated with the agent interface.</param>
        /// <param name="dataCategory">The string representation of the data category.</param>
        /// <param name="dataType">The string representation of the data type.</param>
        /// <param name="extension">The file extension representing the file type.</param>
        /// <param name="timestamp">The timestamp for the data file.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<string> GetDataFileNameAsync(
            CredentialStore.Credential credential,
            string agentID,
            string dataCategory,
            string dataType,
            string extension,
            DateTime timestamp,
            CancellationToken cancellationToken = default)
        {
            string format = await Store.GetAsync(DataFileName, cancellationToken) ?? string.Empty;
            // A null credential still produces a name by using "Unknown" and "INVALID". A
            // credential whose Name or DataSetID is null falls back the same way.
            string name = credential?.Name ?? "Unknown";
            string networkID = credential?.DataSetID ?? "INVALID";
            // Placeholder names are case-sensitive and must match these variable names exactly,
            // such as {networkID} or {timestamp:yyyy}.
            return Interpolate(format, new { agentID, name, dataCategory, networkID, dataType, extension, timestamp });
        }

        /// <summary>
        /// Gets the data folder path, asynchronously.
        /// </summary>
        /// <param name="credential">The credential used to access the data.</param>
        /// <param name="agentID">The unique identifier associated with the agent interface.</param>
        /// <param name="dataCategory">The string representation of the data category.</param>
        /// <param name="dataType">The string representation of the data type.</param>
        /// <param name="timestamp">The timestamp for the data file.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<string> GetDataFolderPathAsync(
            CredentialStore.Credential credential,
            string agentID,
            string dataCategory,
            string dataType,
            DateTime timestamp,
            CancellationToken cancellationToken = default)
        {
            string format = await Store.GetAsync(DataFolderPath, cancellationToken) ?? string.Empty;
            string name = credential?.Name ?? "Unknown";
            string networkID = credential?.DataSetID ?? "INVALID";
            return Interpolate(format, new { agentID, name, dataCategory, networkID, dataType, timestamp });
        }


        /// <summary>
        /// Gets the event hub consumer Group setting, asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<string> GetEventHubConsumerGroupAsync(CancellationToken cancellationToken = default)
        {
            return await Store.GetAsync(EventHubConsumerGroup, cancellationToken) ?? string.Empty;
        }

        /// <summary>
        /// Gets the eaton developer subscription key setting, asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<string> GetEatonDeveloperSubscriptionKeyAsync(CancellationToken cancellationToken = default)
        {
            return await Store.GetAsync(EatonDeveloperSubscriptionKey, cancellationToken) ?? string.Empty;
        }

        /// <summary>
        /// Gets the EM Platform URL setting, asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<string> GetEMPlatformURLAsync(CancellationToken cancellationToken = default)
        {
            return await Store.GetAsync(EMPlatformURL, cancellationToken) ?? string.Empty;
        }

        /// <summary>
        /// Gets the service bus endpoint connection string setting, asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<string> GetServiceBusEndpointConnectionStringAsync(CancellationToken cancellationToken = default)
        {
            return await Store.GetAsync(ServiceBusEndpointConnectionString, cancellationToken) ?? string.Empty;
        }

        /// <summary>
        /// Gets the receiver max message count setting, asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<int> GetReceiverMaxMessageCountAsync(CancellationToken cancellationToken = default)
        {
            string value = await Store.GetAsync(ReceiverMaxMessageCount, cancellationToken);

            // A missing setting gives null, which fails to parse and throws here instead of
            // defaulting. TryParse uses the current culture.
            if (!int.TryParse(value, out int result))
                throw new InvalidCastException("The Receiver Max Message Count setting must be an integer.");

            return result;
        }

        private string Interpolate(string format, object parameters)
        {
            // Properties are read only when the first known placeholder is found, so a format with
            // no placeholders never reflects over the parameters.
            Lazy<IList<KeyValuePair<string, object>>> lazyList = new Lazy<IList<KeyValuePair<string, object>>>(() =>
            {
                Type parametersType = parameters.GetType();

                return parametersType
                    .GetProperties()
                    .Select(property => new KeyValuePair<string, object>(property.Name, property.GetValue(parameters) ?? ""))
                    .ToList();
            });

            Lazy<IDictionary<string, int>> lazyLookup = new Lazy<IDictionary<string, int>>(() =>
            {
                // The placeholder index is the property's position in the list, and the same list
                // order builds the argument array, so the two always match.
                return lazyList.Value
                    .Select((parameter, Index) => new
                    {
                        parameter.Key,
                        Index
                    })
                    .ToDictionary(obj => obj.Key, obj => obj.Index);
            });

            // "{{" and "}}" are matched first so that escaped braces are skipped and never read as
            // placeholders. Names may not contain ':' or '}', and anything after the first ':' is
            // passed on as the format specifier, so "{timestamp:yyyyMMdd}" becomes "{6:yyyyMMdd}"
            // when timestamp is the seventh property.
            string cleanup(string format) =>
                Regex.Replace(format, @"(?:{{)|(?:}})|{(?<arg>[^}:]+)(?::(?<fmt>[^}]+))?}", match =>
                {
                    // Escaped braces are left exactly as provided.
                    if (!match.Groups["arg"].Success)
                        return match.Value;

                    string argName = match.Groups["arg"].Value;

                    // Specifically handle any requests for a substitution group that
                    // does not match a parameter name, e.g., {Z}, by escaping its braces so
                    // that it comes out exactly as provided.
                    if (!lazyLookup.Value.TryGetValue(argName, out int argIndex))
                        return match.Value.Replace("{", "{{").Replace("}", "}}");

                    if (!match.Groups["fmt"].Success)
                        return $"{{{argIndex}}}";

                    string fmt = match.Groups["fmt"].Value;
                    return $"{{{argIndex}:{fmt}}}";
                });

            string safe = cleanup(format);

            // Reading the list here forces reflection even when the format had no placeholders.
            object[] args = lazyList.Value
                .Select(parameter => parameter.Value)
                .ToArray();

            return string.Format(safe, args);
        }

        #endregion
    }
}
