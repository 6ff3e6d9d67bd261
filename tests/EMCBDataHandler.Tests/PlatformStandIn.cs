/*
 * Starts an HTTP server built by EMPlatformServer.Create on a free loopback port, backed by a JSON
 * file in the test database's folder, and writes into a ConfigurationStore the token URL, tenant,
 * client, key and platform URL that lead the program to that server. StartAsync writes the data
 * file with two users before the app starts, and a test may call Write again later to replace the
 * users and token lifetime. Disposing the instance disposes only the web app; the data file goes
 * when the TestDatabase folder is deleted.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using EMCBDataHandler.Util;
using EMPlatformStandIn;
using Microsoft.AspNetCore.Builder;

namespace EMCBDataHandler.Tests
{
    /// <summary>
    /// The sign-in and EM Platform stand-in on a free loopback port, serving users and devices that
    /// a test writes, and the settings that point the program at it.
    /// </summary>
    public sealed class PlatformStandIn : IAsyncDisposable
    {
        /// <summary>
        /// Path of the JSON file handed to EMPlatformServer.Create; Write rewrites this same file.
        /// </summary>
        private readonly string m_dataFile;

        private PlatformStandIn(string dataFile, WebApplication app)
        {
            m_dataFile = dataFile;
            App = app;
        }

        public WebApplication App { get; }

        public static async Task<PlatformStandIn> StartAsync(TestDatabase database, ConfigurationStore settings)
        {
            int port = TestDatabase.FreePort();
            string dataFile = Path.Combine(database.Folder, "platform.json");
            PlatformStandIn standIn = new(dataFile, EMPlatformServer.Create(port, dataFile));
            // Seeds a 60-minute token lifetime, with the first user holding two agents and the
            // second holding one.
            standIn.Write(60, ("a@example.com", "pw-a", new[] { "agent-1", "agent-2" }), ("b@example.com", "pw-b", new[] { "agent-3" }));
            await standIn.App.StartAsync();

            await settings.AddAsync(Configurator.AzureTokenURL, $"http://127.0.0.1:{port}/{{tenantID}}/oauth2/v2.0/token");
            await settings.AddAsync(Configurator.AzureTenantID, "tenant-1");
            // The client ID, client secret and subscription key stored here are the same values
            // Write puts in the data file.
            await settings.AddAsync(Configurator.AzureClientID, "client-1");
            await settings.AddAsync(Configurator.AzureClientSecret, "secret-1");
            await settings.AddAsync(Configurator.EatonDeveloperSubscriptionKey, "key-1");
            await settings.AddAsync(Configurator.EMPlatformURL, $"http://127.0.0.1:{port}");
            return standIn;
        }

        /// <summary>
        /// Writes the data file: each user's agents become devices "device-of-&lt;agent&gt;".
        /// </summary>
        public void Write(int tokenLifetimeMinutes, params (string Username, string Password, string[] Agents)[] users)
        {
            // Anonymous-type property names are serialized as written, so the JSON keys come out
            // camelCase, and tokenLifetimeMinutes takes the parameter's name.
            object data = new
            {
                clientId = "client-1",
                clientSecret = "secret-1",
                subscriptionKey = "key-1",
                tokenLifetimeMinutes,
                users = Array.ConvertAll(users, user => new
                {
                    username = user.Username,
                    password = user.Password,
                    devices = Array.ConvertAll(user.Agents, agent => new { idDevice = "device-of-" + agent, idAgent = agent, deviceType = "EMCB", deviceSku = "SKU-1" })
                })
            };

            // WriteAllText replaces the whole file, so each call sets the complete user list
            // rather than adding to it.
            File.WriteAllText(m_dataFile, JsonSerializer.Serialize(data));
        }

        public async ValueTask DisposeAsync() => await App.DisposeAsync();
    }
}
