/*
 * End-to-end tests that start the service console process and drive it by typing commands and
 * matching its output, with a SignedClient supplying the API URL and signing requests. xUnit
 * builds a new instance for each test, so each test gets its own folder, API port and remoting
 * port; Dispose kills the process and removes the folder. The tests cover ManageAuth key
 * management, signed and unsigned pushes, a key kept across a restart, re-reading the settings
 * file, and which connections the remoting port keeps.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using EMCBDataHandler.Web.API.Tests;
using Xunit;

namespace EMCBDataHandler.Service.Tests
{
    public class ServiceHostTests : IDisposable
    {
        /// <summary>
        /// Initialized before the constructor body runs, so its URL is ready to pass to
        /// ServiceConsole.
        /// </summary>
        private readonly SignedClient m_client = new SignedClient();
        private readonly ServiceConsole m_service;

        public ServiceHostTests()
        {
            m_service = new ServiceConsole(m_client.URL);
        }

        [Fact]
        public async Task ManageAuthPutsListsShowsAndRemovesKeys()
        {
            await m_service.StartAsync();

            // The quoted argument must come back whole through --show, and the lowercase command
            // name must also be accepted.
            Assert.Contains("ManageAuth:Success", await m_service.TypeAsync("ManageAuth -p key1 \"s3 cret\"", "ManageAuth:Success"));
            Assert.Contains("key1", await m_service.TypeAsync("ManageAuth -l", "key1"));
            Assert.Contains("s3 cret", await m_service.TypeAsync("manageauth --show key1", "s3 cret"));
            await m_service.TypeAsync("ManageAuth -r key1", "ManageAuth:Success");
            Assert.Contains("Usage:", await m_service.TypeAsync("ManageAuth -h", "Shows this help message"));

            // One write with embedded newlines sends three lines. The assertions require that
            // listing the now-empty store and the unknown -x switch print nothing containing key1
            // or ManageAuth.
            string quiet = await m_service.TypeAsync("ManageAuth -l\nManageAuth -x\nNoSuchCommand", "Command \"NoSuchCommand\" is not supported.");

            Assert.DoesNotContain("key1", quiet);
            Assert.DoesNotContain("ManageAuth", quiet);
        }

        [Fact]
        public async Task KeyPutWithManageAuthAuthorisesRequestsAndIsKeptOverARestart()
        {
            await m_service.StartAsync();
            await m_service.TypeAsync("ManageAuth -p key-1 secret-1", "ManageAuth:Success");

            // Signed with the client's default key and secret, which match the key just put
            // through ManageAuth.
            HttpResponseMessage signed = await m_client.SendAsync("PUT", "/v1/meterWaveforms/push-1", "{\"idAgent\":\"emcb-1\",\"samples\":[1]}");
            // The literal header value replaces the signature, so the request must be refused.
            HttpResponseMessage unsigned = await m_client.SendAsync("PUT", "/v1/meterWaveforms/push-2", "{\"idAgent\":\"emcb-1\"}", authorization: "none");

            Assert.Equal(HttpStatusCode.OK, signed.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, unsigned.StatusCode);
            // The body is stored verbatim under Messages in the service's folder, in a file named
            // agent.Waveform.pushID.json.
            Assert.Equal("{\"idAgent\":\"emcb-1\",\"samples\":[1]}", File.ReadAllText(Path.Combine(m_service.Folder, "Messages", "emcb-1.Waveform.push-1.json")));
            // The refused request is also logged to the console with its 401 status.
            await m_service.WaitForAsync("PUT /v1/meterWaveforms/push-2 401");

            // The second StartAsync runs in the same folder, so the key listed afterwards must
            // have been persisted there by the first run.
            await m_service.ExitAsync();
            await m_service.StartAsync();

            Assert.Contains("key-1", await m_service.TypeAsync("ManageAuth -l", "key-1"));
        }

        [Fact]
        public async Task ReloadConfigRereadsTheSettingsFile()
        {
            await m_service.StartAsync();
            string settings = File.ReadAllText(m_service.SettingsFile);
            // Inserts an apiKeys section just before the closing categorizedSettings tag while the
            // service is running.
            File.WriteAllText(m_service.SettingsFile, settings.Replace("</categorizedSettings>", "<apiKeys><add name=\"key-from-file\" value=\"c2VjcmV0\" /></apiKeys></categorizedSettings>"));

            await m_service.TypeAsync("ReloadConfig", "");

            // The listing waits up to about 30 seconds for the key, which gives the reload time to
            // finish.
            Assert.Contains("key-from-file", await m_service.TypeAsync("ManageAuth -l", "key-from-file"));
        }

        [Fact]
        public async Task RemotingPortKeepsLoopbackClientsAndDisconnectsOthers()
        {
            // This machine's own address on a network, which is not a loopback address.
            IPAddress other = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .First(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address));

            await m_service.StartAsync();

            using (TcpClient local = new TcpClient())
            using (TcpClient remote = new TcpClient())
            {
                // Both clients target the same port; the second arrives through the machine's
                // network address rather than loopback.
                await local.ConnectAsync(IPAddress.Loopback, m_service.RemotingPort);
                await remote.ConnectAsync(other, m_service.RemotingPort);
                local.ReceiveTimeout = 2000;
                remote.ReceiveTimeout = 10000;

                // Read returning 0 means the service closed the non-loopback connection; the
                // 10-second timeout bounds the wait.
                Assert.Equal(0, remote.GetStream().Read(new byte[1], 0, 1));
                // For the loopback client, no data and no close within 2 seconds makes Read time
                // out with an IOException, showing that the connection is kept.
                Assert.Throws<IOException>(() => local.GetStream().Read(new byte[1], 0, 1));
            }
        }

        public void Dispose()
        {
            m_service.Dispose();
            m_client.Dispose();
        }
    }
}
