using System;
using System.Threading.Tasks;
using EMCBDataHandler.Configuration;
using EMCBDataHandler.Web.API.Logging;
using log4net;
using Microsoft.Owin;

namespace EMCBDataHandler.Logging
{
    /// <summary>
    /// Logs each request of the web API and each exception through log4net, which DebugLog routes
    /// to the console and its file.
    /// </summary>
    public class HttpLogger : IHttpLogger
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HttpLogger));

        public HttpLogger(EMCBDataHandlerSettings settings)
        {
        }

        public Task LogAsync(Exception ex)
        {
            Log.Error("Request failed", ex);
            return Task.CompletedTask;
        }

        public Task LogAsync(IOwinContext context)
        {
            Log.Info($"{context.Request.Method} {context.Request.Path.Value} {context.Response.StatusCode}");
            return Task.CompletedTask;
        }
    }
}
