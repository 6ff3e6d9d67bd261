using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EMCBDataHandler.Admin;
using EMCBDataHandler.Util;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Hosting;

namespace EMCBDataHandler.Tests
{
    /// <summary>
    /// The admin site on a test server, joined as Program joins it, with a client that keeps the
    /// antiforgery cookie and posts forms with the page's token.
    /// </summary>
    public sealed class AdminSite : IDisposable
    {
        private string m_cookie;

        public AdminSite(TestDatabase database)
        {
            Credentials = new CredentialStore(database.CreateConnection);
            Settings = new ConfigurationStore(database.CreateConnection);

            Host = new HostBuilder()
                .ConfigureWebHost(webBuilder =>
                {
                    webBuilder.UseTestServer();
                    // The application key names Program's assembly, so the admin pages and
                    // embedded files are looked up there and not in the test assembly.
                    webBuilder.UseSetting(WebHostDefaults.ApplicationKey, typeof(Program).Assembly.GetName().Name);
                    webBuilder.ConfigureAdmin(Credentials, Settings);
                })
                .Start();

            Client = Host.GetTestClient();
        }

        public CredentialStore Credentials { get; }
        public ConfigurationStore Settings { get; }
        public IHost Host { get; }
        public HttpClient Client { get; }

        public async Task<HttpResponseMessage> PostFormAsync(string page, string handler, params (string Name, string Value)[] fields)
        {
            using HttpRequestMessage get = new(HttpMethod.Get, page);
            HttpResponseMessage form = await Client.SendAsync(get);
            // Only the first Set-Cookie is kept, cut down to its name=value pair. A GET that sets
            // no cookie leaves the cookie from an earlier call in use.
            m_cookie = form.Headers.TryGetValues("Set-Cookie", out IEnumerable<string> cookies) ? cookies.First().Split(';')[0] : m_cookie;
            // Group 1 is empty when the page has no token field, and the post then carries an
            // empty token.
            string token = Regex.Match(await form.Content.ReadAsStringAsync(), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

            HttpRequestMessage post = new(HttpMethod.Post, $"{page}?handler={handler}")
            {
                Content = new FormUrlEncodedContent(fields.Select(field => KeyValuePair.Create(field.Name, field.Value))
                    .Append(KeyValuePair.Create("__RequestVerificationToken", token)))
            };

            // The antiforgery check pairs this cookie with the token field, and both come from the
            // GET above.
            post.Headers.Add("Cookie", m_cookie);
            return await Client.SendAsync(post);
        }

        public void Dispose()
        {
            // The client goes before the host that serves it.
            Client.Dispose();
            Host.Dispose();
        }
    }
}
