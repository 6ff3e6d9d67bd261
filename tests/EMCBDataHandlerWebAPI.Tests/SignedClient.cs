using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace EMCBDataHandler.Web.API.Tests
{
    /// <summary>
    /// Sends requests to the API on a loopback port, signed the way an EMCB signs them.
    /// </summary>
    public sealed class SignedClient : IDisposable
    {
        public SignedClient()
        {
            URL = $"http://localhost:{FreePort()}/";
        }

        /// <summary>
        /// A loopback port that nothing listens on now.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string URL { get; }
        public HttpClient Client { get; } = new HttpClient();

        public static string Sign(string payload, string secret)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }

        /// <summary>
        /// Signs "METHOD\nContent-Type\nyyyyMMddTHHmmssZ\npath\n\nbody" with the secret, unless an
        /// authorization header is given. The date is now unless one is given; "" sends none.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(string method, string path, string body, string apiKey = "key-1", string secret = "secret-1", string date = null, string authorization = null)
        {
            date = date ?? DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");

            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), URL.TrimEnd('/') + path)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };

            string payload = $"{method}\n{request.Content.Headers.ContentType}\n{date}\n{path}\n\n{body}";

            if (date != "")
                request.Headers.TryAddWithoutValidation("Date", date);

            request.Headers.TryAddWithoutValidation("Authorization", authorization ?? $"EMCB {apiKey}:{Sign(payload, secret)}");
            return Client.SendAsync(request);
        }

        public void Dispose() => Client.Dispose();
    }
}
