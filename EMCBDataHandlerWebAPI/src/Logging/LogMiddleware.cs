/*
 * Wraps the rest of the pipeline by copying the request body into a seekable MemoryStream and
 * redirecting the response into another. Later stages can then re-read the body, and the logger
 * can inspect both. If a later stage throws, the exception is logged, the buffered response is
 * discarded and a 500 carrying the exception text is written. Finally the buffered response is
 * copied to the real stream, which is then restored.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;
using System.IO;

namespace EMCBDataHandler.Web.API.Logging
{
    public class LogMiddleware : OwinMiddleware
    {
        public LogMiddleware(OwinMiddleware next, IHttpLogger logger) : base(next)
        {
            Logger = logger;
        }

        private IHttpLogger Logger { get; }

        public override async Task Invoke(IOwinContext context)
        {
            using (var requestBody = new MemoryStream())
            using (var responseBody = new MemoryStream())
            {
                // After the copy the position is at the end, so each later reader seeks back to 0.
                context.Request.Body.CopyTo(requestBody);
                context.Request.Body = requestBody;

                var originalResponseBody = context.Response.Body;
                context.Response.Body = responseBody;

                try
                {
                    await Next.Invoke(context);
                }
                catch (Exception ex)
                {
                    Logger?.LogAsync(ex);

                    // Drops any partial output written before the exception.
                    responseBody.SetLength(0);

                    context.Response.Protocol = "HTTP/1.1";
                    context.Response.StatusCode = 500;
                    context.Response.ReasonPhrase = "Internal Server Error";

                    context.Response.Body = responseBody;
                    await context.Response.WriteAsync($"{ex}");
                }

                if (Logger != null)
                {
                    await Logger.LogAsync(context);
                }

                responseBody.Seek(0, SeekOrigin.Begin);
                // WriteTo copies the whole buffer whatever the position.
                responseBody.WriteTo(originalResponseBody);
                context.Response.Body = originalResponseBody;
            }
        }
    }

    public static class LogMiddlewareExtensions
    {
        public static void UseRequestLogger(this IAppBuilder app, IHttpLogger logger)
        {
            app.Use<LogMiddleware>(logger);
        }
    }
}
