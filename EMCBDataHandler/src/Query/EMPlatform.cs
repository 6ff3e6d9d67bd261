using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EMCBDataHandler.Model.EMPlatform;
using EMCBDataHandler.Util;

namespace EMCBDataHandler.Query
{
    /// <summary>
    /// Provides an interface to the EM Platform API.
    /// </summary>
    public class EMPlatform
    {
        /// <summary>
        /// Gets the Configurator this object is using.
        /// </summary>
        private Configurator Configurator { get; }

        /// <summary>
        /// Creates an EMPlatform.
        /// </summary>
        /// <param name="configurator">Provides configuration information.</param>
        public EMPlatform(Configurator configurator)
        {
            Configurator = configurator;
        }

        /// <summary>
        /// Obtains the list of devices this token has access to.
        /// </summary>
        /// <param name="token">The access token for the EM Platform API.</param>
        /// <returns>The devices found on the EM Platform.</returns>
        public async Task<IEnumerable<Device>> GetDevicesAsync(AccessToken token, CancellationToken cancellationToken = default)
        {
            // Read on every call, so a changed subscription key applies on the next request
            // without a restart.
            var subscriptionKey = await Configurator.GetEatonDeveloperSubscriptionKeyAsync(cancellationToken);
            var platformURL = await Configurator.GetEMPlatformURLAsync(cancellationToken);

            using var httpClient = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{platformURL.TrimEnd('/')}/platform/v4/devices");

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.ID);
            // The platform needs both the bearer token and the subscription key header; either
            // alone is rejected.
            request.Headers.Add("Ocp-Apim-Subscription-Key", subscriptionKey);

            // Send response request
            using var response = await httpClient.SendAsync(request, cancellationToken);

            // Any status but 200 is an error, with the body kept in the message.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception($"EM Platform request (Get Devices) returned invalid response - Status: {response.StatusCode}; Body: {await response.Content.ReadAsStringAsync()}");

            using var responseStream = await response.Content.ReadAsStreamAsync();
            using var responseJson = await JsonDocument.ParseAsync(responseStream, default, cancellationToken);
            var root = responseJson.RootElement;
            // The response root must be a JSON array; ToList consumes it before the JsonDocument
            // is disposed at the end of the method.
            return root.EnumerateArray().Select(ToDevice).ToList();
        }

        // Converts the device element to a Device object.
        internal static Device ToDevice(JsonElement deviceElement)
        {
            // idDevice and idAgent are required and GetProperty throws if either is missing;
            // deviceType and deviceSku are optional.
            var idElement = deviceElement.GetProperty("idDevice");
            var agentIDElement = deviceElement.GetProperty("idAgent");

            var id = idElement.GetString();
            var agentID = agentIDElement.GetString();
            // Default to empty rather than null when the optional fields are absent.
            var type = string.Empty;
            var sku = string.Empty;

            if (deviceElement.TryGetProperty("deviceType", out JsonElement typeElement))
                type = typeElement.GetString();

            if (deviceElement.TryGetProperty("deviceSku", out JsonElement skuElement))
                sku = skuElement.GetString();

            return new Device(id, agentID, type, sku);
        }
    }
}
