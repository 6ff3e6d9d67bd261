/*
 * Hosts APIWebServer in-process on the SignedClient's URL, with one Recorder acting as key source,
 * message handler and HTTP logger. Tests send signed and unsigned requests and compare what
 * reaches the handler and the log. Each test gets a new instance, and so a new port and a new
 * Recorder. The cases are the normal path, six ways a request is refused, each route including a
 * multipart PUT to the root, and a handler that throws.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using EMCBDataHandler.Web.API.Authentication;
using EMCBDataHandler.Web.API.Logging;
using EMCBDataHandler.Web.API.Server;
using Microsoft.Owin;
using Xunit;

namespace EMCBDataHandler.Web.API.Tests
{
    public class APIWebServerTests : IDisposable
    {
        private readonly SignedClient m_client = new SignedClient();
        private readonly Recorder m_recorder = new Recorder();

        public APIWebServerTests()
        {
            // The same Recorder is passed for all three options, so one object records keys asked
            // for, messages handled and log lines.
            new APIWebServer(new APIWebServerOptions { HttpLogger = m_recorder, AuthKeyProvider = m_recorder, MessageHandler = m_recorder }).Start(m_client.URL);
        }

        [Fact]
        public async Task SignedRequestReachesTheHandlerAndIsLogged()
        {
            HttpResponseMessage response = await m_client.SendAsync("PUT", "/v1/meter/emcb-1/currentIntervalData", "{\"energy\":1}");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The interval-data route carries no push ID, which shows as the double space.
            Assert.Equal(new[] { "IntervalData emcb-1  {\"energy\":1}" }, m_recorder.Messages);
            // One log line per request, with the final status code.
            Assert.Equal(new[] { "PUT /v1/meter/emcb-1/currentIntervalData 200" }, m_recorder.Log);
        }

        [Fact]
        public async Task RequestsThatAreNotSignedWithAKnownSecretAreRefused()
        {
            string path = "/v1/meter/emcb-1/currentIntervalData";
            // Signed with the right secret but over a fixed timestamp that differs from the Date
            // header SendAsync sends, and it is only used inside a Bearer header.
            string signature = SignedClient.Sign($"PUT\napplication/json; charset=utf-8\n20240102T030405Z\n{path}\n\n{{}}", "secret-1");

            // The six cases in order are: wrong secret, unknown key (GetSecret returns null), no
            // Date header, a Date three days old, the Bearer scheme, and the EMCB scheme with no
            // signature.
            HttpResponseMessage[] responses =
            {
                await m_client.SendAsync("PUT", path, "{}", secret: "not-the-secret"),
                await m_client.SendAsync("PUT", path, "{}", apiKey: "key-unknown"),
                await m_client.SendAsync("PUT", path, "{}", date: ""),
                await m_client.SendAsync("PUT", path, "{}", date: DateTime.UtcNow.AddDays(-3).ToString("yyyyMMdd'T'HHmmss'Z'")),
                await m_client.SendAsync("PUT", path, "{}", authorization: "Bearer key-1:" + signature),
                await m_client.SendAsync("PUT", path, "{}", authorization: "EMCB key-1")
            };

            Assert.All(responses, response => Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode));
            Assert.Empty(m_recorder.Messages);
            // Every refused request is still logged once, giving six entries.
            Assert.Equal(6, m_recorder.Log.Count);
        }

        [Fact]
        public async Task EachRouteReachesItsHandlerWithItsIDs()
        {
            string waveform = "{\"idAgent\":\"emcb-1\",\"samples\":[1,2]}";
            string fastRMS = "{\"idAgent\":\"emcb-2\",\"rms\":120}";
            // A JSON object whose keys are route paths and whose values are bodies; each part
            // reaches the handler as if it had been sent to that path.
            string multipart = "{\"/v1/meterWaveforms/push-3\":{\"idAgent\":\"emcb-3\"},\"/v1/meter/emcb-4/currentIntervalData\":{\"energy\":4}}";

            Assert.Equal(HttpStatusCode.OK, (await m_client.SendAsync("PUT", "/v1/meterWaveforms/push-1", waveform)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await m_client.SendAsync("PATCH", "/v1/meterFastRMS/push-2", fastRMS)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await m_client.SendAsync("PUT", "/", multipart)).StatusCode);

            // Parts taken from the multipart body reach the handler re-serialized and indented
            // with Environment.NewLine line endings, while direct bodies arrive exactly as sent;
            // Replace builds the expected text on any OS.
            Assert.Equal(new[]
            {
                "Waveform emcb-1 push-1 " + waveform,
                "FastRMS emcb-2 push-2 " + fastRMS,
                "Waveform emcb-3 push-3 {\r\n  \"idAgent\": \"emcb-3\"\r\n}".Replace("\r\n", Environment.NewLine),
                "IntervalData emcb-4  {\r\n  \"energy\": 4\r\n}".Replace("\r\n", Environment.NewLine)
            }, m_recorder.Messages);
        }

        [Fact]
        public async Task HandlerThatThrowsGivesAServerErrorWithTheExceptionText()
        {
            m_recorder.Fail = true;

            HttpResponseMessage response = await m_client.SendAsync("PUT", "/v1/meter/emcb-1/currentIntervalData", "{}");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The response body carries the exception's type name and message.
            Assert.Contains("InvalidOperationException: handler failed", await response.Content.ReadAsStringAsync());
            // The exception is logged before the request line, and the request line records 500.
            Assert.Equal(new[] { "InvalidOperationException: handler failed", "PUT /v1/meter/emcb-1/currentIntervalData 500" }, m_recorder.Log);
        }

        public void Dispose() => m_client.Dispose();

        // The library's caller hands in these three; the test records what reaches them.
        private sealed class Recorder : IEMCBAuthKeyProvider, IEMCBMessageHandler, IHttpLogger
        {
            public List<string> Messages { get; } = new List<string>();
            public List<string> Log { get; } = new List<string>();
            public bool Fail { get; set; }

            /// <summary>
            /// Only key-1 has a secret; any other key gets null.
            /// </summary>
            public byte[] GetSecret(string apiKey) => apiKey == "key-1" ? Encoding.UTF8.GetBytes("secret-1") : null;

            public void HandleWaveform(string emcbID, string pushID, string data) => Handle($"Waveform {emcbID} {pushID} {data}");
            public void HandleFastRMS(string emcbID, string pushID, string data) => Handle($"FastRMS {emcbID} {pushID} {data}");
            /// <summary>
            /// The double space stands in the place of the push ID the other two handlers print.
            /// </summary>
            public void HandleIntervalData(string emcbID, string data) => Handle($"IntervalData {emcbID}  {data}");

            public Task LogAsync(Exception ex)
            {
                // Locks the list because log calls arrive from the server's request threads.
                lock (Log) Log.Add($"{ex.GetType().Name}: {ex.Message}");
                return Task.CompletedTask;
            }

            public Task LogAsync(IOwinContext context)
            {
                lock (Log) Log.Add($"{context.Request.Method} {context.Request.Path.Value} {context.Response.StatusCode}");
                return Task.CompletedTask;
            }

            /// <summary>
            /// Fail throws before anything is recorded, so failed calls leave Messages empty.
            /// </summary>
            private void Handle(string message)
            {
                if (Fail)
                    throw new InvalidOperationException("handler failed");

                Messages.Add(message);
            }
        }
    }
}
