using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EMCBDataHandler.Query
{
    /// <summary>
    /// Provides an interface to Microsoft OAuth 2.0 with Resource Owner Password Credentials Grant (ROPC) work flow.
    /// </summary>
    public class AccessToken
    {
        /// <summary>
        /// Creates a new instance of the AccessToken class.
        /// </summary>
        /// <param name="id">Access token previous issued by the target URI.</param>
        /// <param name="expiration">Expiration time of the access token.</param>
        private AccessToken(string id, DateTime expiration)
        {
            ID = id;
            Expiration = expiration;
        }

        /// <summary>
        /// Gets value of the token string.
        /// </summary>
        public string ID { get; }

        /// <summary>
        /// Gets the expiration time of the access token.
        /// </summary>
        public DateTime Expiration { get; }

        /// <summary>
        /// Creates an AccessToken.
        /// </summary>
        /// <param name="url">URL to request token information</param>
        /// <param name="clientID">service principal ID</param>
        /// <param name="clientSecret">service principal secret</param>
        /// <param name="username">user account name</param>
        /// <param name="password">user account password</param>
        /// <param name="cancellationToken">cancels the request</param>
        public static async Task<AccessToken> CreateAsync(string url, string clientID, string clientSecret, string username, string password, CancellationToken cancellationToken = default)
        {
            // Build message body using all required input parameters
            var encodedClientID = WebUtility.UrlEncode(clientID);
            // Each value is URL-encoded because the body is form-encoded; an unencoded '&' or '='
            // in a password would split the field.
            var encodedSecret = WebUtility.UrlEncode(clientSecret);
            var encodedUsername = WebUtility.UrlEncode(username);
            var encodedPassword = WebUtility.UrlEncode(password);
            var messageBody = $"client_id={encodedClientID}&client_secret={encodedSecret}&username={encodedUsername}&password={encodedPassword}&grant_type=password&scope=openid%20profile%20email";

            using var httpClient = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, url);

            request.Content = new StringContent(messageBody, Encoding.UTF8, "application/x-www-form-urlencoded");

            // Send token request
            using var response = await httpClient.SendAsync(request, cancellationToken);

            // Any status but 200 is an error, and the response body goes into the message to show
            // why the token request failed.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception($"Access token request returned invalid response - Status: {response.StatusCode}; Body: {await response.Content.ReadAsStringAsync()}");

            await using var responseStream = await response.Content.ReadAsStreamAsync();
            using var responseJson = await JsonDocument.ParseAsync(responseStream, default, cancellationToken);
            var root = responseJson.RootElement;
            // The id_token, not an access_token field, is what gets stored and later sent as the
            // bearer token.
            var jwt = root.GetProperty("id_token").GetString();
            // JWT segments use base64url; swapping '-' and '_' back to '+' and '/' gives the
            // alphabet Convert.FromBase64String accepts.
            var payload = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding, e.g. a 22-char payload (22 % 4 == 2) becomes 24 chars
            // with "==", a 23-char one gets "=".
            var base64 = payload switch
            {
                var str when str.Length % 4 == 2 => payload + "==",
                var str when str.Length % 4 == 3 => payload + "=",
                _ => payload,
            };
            var payloadBytes = Convert.FromBase64String(base64);
            var payloadJson = Encoding.UTF8.GetString(payloadBytes);

            using var payloadJwt = JsonDocument.Parse(payloadJson);
            var payloadRoot = payloadJwt.RootElement;
            // GetInt32 throws if "exp" is missing or outside the Int32 range.
            var exp = payloadRoot.GetProperty("exp").GetInt32();
            var epoch = new DateTime(1970, 1, 1);
            // exp counts seconds since the Unix epoch, e.g. 1,600,000,000 gives 2020-09-13
            // 12:26:40; the DateTime Kind is left Unspecified.
            var expirationTime = epoch.AddSeconds(exp);

            return new AccessToken(jwt, expirationTime);
        }
    }
}
