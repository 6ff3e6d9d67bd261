/*
 * Reads the request body, turns it into one or more EMCBMessage objects, and hands each one to the
 * handler method for its Type. It then calls the next middleware and sets status 200. A request to
 * "/" is a batch whose JSON body maps sub-request paths to their bodies, and every part shares the
 * outer method. Messages with a null or unknown Type are skipped without error. Parse failures
 * throw out of Invoke, and LogMiddleware turns them into a 500.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using Owin;

namespace EMCBDataHandler.Web.API
{
    public class EMCBMiddleware : OwinMiddleware
    {
        public EMCBMiddleware(OwinMiddleware next, IEMCBMessageHandler requestHandler) : base(next)
        {
            RequestHandler = requestHandler;
        }

        private IEMCBMessageHandler RequestHandler { get; }

        public override async Task Invoke(IOwinContext context)
        {
            // With no handler or no path it returns before Next, leaving the response untouched.
            if (RequestHandler == null)
            {
                return;
            }

            var path = context.Request.Path;
            if (!path.HasValue)
            {
                return;
            }

            var method = context.Request.Method;
            var body = await ReadBody(context.Request);

            foreach (var message in ParseMessages(method, path.Value, body))
            {
                // A null Type matches no case and falls to default.
                switch (message.Type)
                {
                    case "Waveform":
                        RequestHandler.HandleWaveform(message.EMCBID, message.PushID, message.Data);
                        break;
                    case "FastRMS":
                        RequestHandler.HandleFastRMS(message.EMCBID, message.PushID, message.Data);
                        break;
                    case "IntervalData":
                        // Interval data is addressed by EMCB ID alone; its PushID would be "".
                        RequestHandler.HandleIntervalData(message.EMCBID, message.Data);
                        break;
                    default:
                        break;
                }
            }

            await Next.Invoke(context);

            context.Response.Protocol = "HTTP/1.1";
            // The status is set after Next returns, so it replaces any status chosen downstream.
            context.Response.StatusCode = 200;
            context.Response.ReasonPhrase = "OK";
        }

        private List<EMCBMessage> ParseMessages(string method, string path, string body)
        {
            if (path == "/")
            {
                return ParseMultipartMessage(method, body);
            }

            return new List<EMCBMessage>
            {
                ParseMessage(method, path, body)
            };
        }

        private List<EMCBMessage> ParseMultipartMessage(string method, string body)
        {
            // A body such as {"v1/meterFastRMS/p1": {...}, "v1/meter/e1/currentIntervalData":
            // {...}} yields two messages, in property order, and each value is serialized back to
            // text.
            var requests = JObject.Parse(body);

            var messages = new List<EMCBMessage>();
            foreach (var request in requests)
            {
                var path = request.Key;
                var requestBody = request.Value.ToString();
                messages.Add(ParseMessage(method, path, requestBody));
            }

            return messages;
        }

        private EMCBMessage ParseMessage(string method, string path, string body)
        {
            return new EMCBMessage(method, path, body);
        }

        private async Task<string> ReadBody(IOwinRequest request)
        {
            // The body is read from position 0 and left open, so it needs the seekable stream
            // installed by LogMiddleware.
            using (var bodyReader = new StreamReader(request.Body, Encoding.UTF8, false, 4096, leaveOpen: true))
            {
                request.Body.Seek(0, SeekOrigin.Begin);
                return await bodyReader.ReadToEndAsync();
            }
        }
    }

    public static class EMCBMiddlewareExtensions
    {
        public static void UseEMCBAPI(this IAppBuilder app, IEMCBMessageHandler requestHandler)
        {
            app.Use<EMCBMiddleware>(requestHandler);
        }
    }
}
