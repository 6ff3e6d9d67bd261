/*
 * Starts an OWIN host at a URL or with StartOptions and builds its pipeline from the services held
 * in the options.
 */
using Microsoft.Owin.Hosting;
using EMCBDataHandler.Web.API.Logging;
using EMCBDataHandler.Web.API.Authentication;
using Owin;

namespace EMCBDataHandler.Web.API.Server
{
    public class APIWebServer
    {
        public APIWebServer(APIWebServerOptions webServerOptions)
        {
            WebServerOptions = webServerOptions;
        }

        private APIWebServerOptions WebServerOptions { get; }

        public void Start(string url)
        {
            WebApp.Start(url, Configuration);
        }

        public void Start(StartOptions options)
        {
            WebApp.Start(options, Configuration);
        }

        /// <summary>
        /// Order matters: the logger comes first, so it buffers the bodies the next two stages seek
        /// into and also records the 401s that authentication returns; only authenticated requests
        /// reach the EMCB API.
        /// </summary>
        private void Configuration(IAppBuilder app)
        {
            app.UseRequestLogger(WebServerOptions.HttpLogger);
            app.UseEMCBAuth(WebServerOptions.AuthKeyProvider);
            app.UseEMCBAPI(WebServerOptions.MessageHandler);
        }
    }
}
