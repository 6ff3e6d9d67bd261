using EMCBDataHandler.Web.API.Authentication;
using EMCBDataHandler.Web.API.Logging;

namespace EMCBDataHandler.Web.API.Server
{
    /// <summary>
    /// Holds the services for the three middleware stages; a null logger is skipped, and a null
    /// handler makes the API stage return early.
    /// </summary>
    public class APIWebServerOptions
    {
        public IHttpLogger HttpLogger { get; set; }
        public IEMCBAuthKeyProvider AuthKeyProvider { get; set; }
        public IEMCBMessageHandler MessageHandler { get; set; }
    }
}
