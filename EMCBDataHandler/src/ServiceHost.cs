using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using EMCBDataHandler.Configuration;
using EMCBDataHandler.Logging;
using EMCBDataHandler.Web.API;
using EMCBDataHandler.Web.API.Authentication;
using EMCBDataHandler.Web.API.Logging;
using EMCBDataHandler.Web.API.Server;
using GSF;
using GSF.Communication;
using GSF.Configuration;
using GSF.Console;
using GSF.IO;
using GSF.Security;
using GSF.ServiceProcess;
using Microsoft.Owin.Hosting;

namespace EMCBDataHandler
{
    /// <summary>
    /// Windows service that hosts the EMCB web API and a GSF remote console. All work starts from
    /// the service helper's ServiceStarted event rather than from OnStart directly.
    /// </summary>
    public class ServiceHost : ServiceBase
    {
        #region [ Members ]

        // Fields

        private bool m_disposed;
        private IContainer components;
        private ServiceHelper m_serviceHelper;
        private TcpServer m_remotingServer;

        #endregion
        #region [ Constructors ]

        /// <summary>
        /// Creates a new instance of <see cref="ServiceHost"/>.
        /// </summary>
        public ServiceHost()
        {
            // Culture is set before InitializeComponent so that every thread created afterwards,
            // including OWIN and console threads, formats numbers and dates the same way.
            EMCBDataHandlerSettings settings = new EMCBDataHandlerSettings(ConfigurationFile.Current);
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CreateSpecificCulture(settings.DefaultCulture);
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CreateSpecificCulture(settings.DefaultCulture);
            InitializeComponent();

            // These handlers must be attached after InitializeComponent, because the service
            // helper and its remoting server are created there.
            m_serviceHelper.ServiceStarted += ServiceHelper_ServiceStarted;
            m_serviceHelper.ServiceStopping += ServiceHelper_ServiceStopping;
            m_serviceHelper.RemotingServer.ClientConnected += RemotingServer_ClientConnected;
        }

        /// <summary>
        /// Creates a new instance of <see cref="ServiceHost"/>.
        /// </summary>
        /// <param name="container">The container to be used by the <see cref="ServiceHost"/>.</param>
        public ServiceHost(IContainer container)
            : this()
        {
            // A null container is allowed; the service then simply is not tracked by any designer
            // container.
            if (container is not null)
                container.Add(this);
        }

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Runs once the service helper has started. The web server and console commands only exist
        /// from this point on.
        /// </summary>
        private void ServiceHelper_ServiceStarted(object sender, EventArgs e)
        {
            // Without this handler, unobserved task faults would go unlogged; the handler logs
            // each one and marks it observed.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // Set the working directory to the installation directory.
            Directory.SetCurrentDirectory(FilePath.GetAbsolutePath(""));

            // Configure logging to go to the service helper
            DebugLog debugLogger = new();
            // Logging is configured before the web server starts so that startup failures in the
            // API are captured.
            debugLogger.Configure(m_serviceHelper);

            // Configure and start OWIN server.
            EMCBDataHandlerSettings settings = new EMCBDataHandlerSettings (ConfigurationFile.Current);

            StartOptions options = new StartOptions();
            foreach (string url in settings.URL.Split('|'))
                options.Urls.Add(url);

            // The server instance is not kept, so nothing here stops it explicitly; it lives until
            // the process ends.
            new APIWebServer(new APIWebServerOptions() {
                HttpLogger = new HttpLogger(settings),
                AuthKeyProvider = new EMCBAuthKeyProvider(settings),
                MessageHandler = new EMCBMessageHandler(settings)
            }).Start(options);

            // Command names are matched by the service helper, and SendResponseWithAttachment
            // relies on the exact name "ManageAuth" to keep secrets out of the status log.
            m_serviceHelper.ClientRequestHandlers.Add(new ClientRequestHandler(
                "ReloadConfig",
                "Reloads system configuration",
                ReloadConfigRequestHandler));

            m_serviceHelper.ClientRequestHandlers.Add(new ClientRequestHandler(
                "ManageAuth",
                "Manages API keys for EMCB authorization",
                ManageAuthRequestHandler));
        }

        /// <summary>
        /// Settings are saved before Dispose, because Dispose tears down the components that own
        /// persisted settings.
        /// </summary>
        private void ServiceHelper_ServiceStopping(object sender, EventArgs e)
        {
            // Save settings to the config file because the service is about to close.
            ConfigurationFile.Current.Save();
            Dispose();
        }

        /// <summary>
        /// Any console client that does not connect from a loopback address is disconnected right
        /// away, so only clients on this machine keep a session.
        /// </summary>
        private void RemotingServer_ClientConnected(object sender, EventArgs<Guid> e)
        {
            TcpServer remotingServer = m_serviceHelper.RemotingServer as TcpServer;
            TransportProvider<Socket> client = null;

            if (remotingServer is not null && remotingServer.TryGetClient(e.Argument, out TransportProvider<Socket> transportClient))
                client = transportClient;

            // If the client lookup failed, the chain yields no address, and the client is
            // disconnected as well.
            IPAddress address = (client?.Provider.RemoteEndPoint as IPEndPoint)?.Address;

            if (address is null || !IPAddress.IsLoopback(address))
                remotingServer?.DisconnectOne(e.Argument);
        }

        /// <summary>
        /// Re-reads the config file from disk. Objects that copied settings earlier, such as the
        /// running web server's providers, are not rebuilt here.
        /// </summary>
        private void ReloadConfigRequestHandler(ClientRequestInfo requestInfo)
        {
            ConfigurationFile.Current.Reload();
        }

        /// <summary>
        /// Args[0] is the command name itself, so the option and its operands start at index 1. For
        /// "ManageAuth -p key1 s3cret", option is "-p", apiKey is "key1" and secret is "s3cret".
        /// </summary>
        private void ManageAuthRequestHandler(ClientRequestInfo requestInfo)
        {
            string[] args = Arguments.ToArgs($"{requestInfo.Request.Command} {requestInfo.Request.Arguments}");

            string option = args.Length > 1 ? args[1] : null;
            string apiKey = args.Length > 2 ? args[2] : null;
            string secret = args.Length > 3 ? args[3] : null;

            // A fresh provider is built per request so it reads the current configuration rather
            // than a copy from startup.
            EMCBDataHandlerSettings settings = new (ConfigurationFile.Current);
            EMCBAuthKeyProvider authKeyProvider = new (settings);

            // An unrecognised option falls through every case and sends no response at all.
            switch (option)
            {
                case null:
                case "-h":
                case "-?":
                case "--help":
                    ShowUsage();
                    break;
                case "-l":
                case "--list":
                    List();
                    break;
                case "-s":
                case "--show":
                    Show();
                    break;
                case "-p":
                case "--put":
                    Put();
                    break;
                case "-r":
                case "--remove":
                    Remove();
                    break;
            }

            #region [ Local Functions ]

            void ShowUsage()
            {
                StringBuilder output = new();

                output.AppendLine("Usage:");
                output.AppendLine(@"  ManageAuth [");
                output.AppendLine(@"    { -l | --list } |");
                output.AppendLine(@"    { -s | --show } <apiKey> |");
                output.AppendLine(@"    { -p | --put } <apiKey> <secret> |");
                output.AppendLine(@"    { -r | --remove } <apiKey> |");
                output.AppendLine(@"    { -? | -h | --help } ]");
                output.AppendLine("");
                output.AppendLine("Options:");
                output.AppendLine("  -l | --list");
                output.AppendLine("    Lists all configured API keys");
                output.AppendLine("");
                output.AppendLine("  -s | --show");
                output.AppendLine("    Displays the secret for the given API key");
                output.AppendLine("");
                output.AppendLine("  -p | --put");
                output.AppendLine("    Replaces the secret for the given API key");
                output.AppendLine("");
                output.AppendLine("  -r | --remove");
                output.AppendLine("    Removes the secret for the given API key");
                output.AppendLine("");
                output.AppendLine("  -? | -h | --help");
                output.AppendLine("    Shows this help message");
                output.AppendLine("");

                DisplayResponseMessage(requestInfo, output.ToString());
            }

            void List()
            {
                // When no keys are configured the joined string is empty, and no message is sent.
                string[] apiKeys = authKeyProvider.GetAPIKeys();
                string apiKeyListResponse = string.Join(Environment.NewLine, apiKeys);

                if (!string.IsNullOrEmpty(apiKeyListResponse))
                    DisplayResponseMessage(requestInfo, apiKeyListResponse);
            }

            void Show()
            {
                if (apiKey is null)
                {
                    ShowUsage();
                    return;
                }

                // A null result means the key is unknown; in that case nothing is displayed.
                byte[] secretBytes = authKeyProvider.GetSecret(apiKey);

                if (secretBytes != null)
                {
                    // Secrets are stored as UTF-8 bytes, so Put and Show round-trip the same text.
                    secret = Encoding.UTF8.GetString(secretBytes);
                    DisplayResponseMessage(requestInfo, secret);
                }
            }

            void Put()
            {
                // Both operands are required; if either is missing, usage is shown instead of
                // storing a partial entry.
                if (apiKey is null || secret is null)
                {
                    ShowUsage();
                    return;
                }

                byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
                authKeyProvider.PutSecret(apiKey, secretBytes);
                SendResponse(requestInfo, true);
            }

            void Remove()
            {
                if (apiKey is null)
                {
                    ShowUsage();
                    return;
                }

                // The response reports success whether or not the key existed.
                authKeyProvider.RemoveSecret(apiKey);
                SendResponse(requestInfo, true);
            }

            #endregion
        }

        // Handles exceptions that are encountered during the service helper's operation.
        public void HandleException(Exception ex)
        {
            // The message is followed by a blank line so consecutive status entries stay separated
            // on the console.
            string newline = $"{Environment.NewLine}{Environment.NewLine}";

            m_serviceHelper.ErrorLogger.Log(ex);
            // The message is passed as an argument to "{0}", so braces in exception text are not
            // treated as format items.
            m_serviceHelper.UpdateStatus(UpdateType.Alarm, "{0}", ex.Message + newline);
        }

        // Displays an information message directly to the service helper.
        public void LogStatusMessage(string message, UpdateType type = UpdateType.Information)
        {
            DisplayStatusMessage(message, type);
        }

        // Displays the given status message to all users who have
        // enabled the service helper's status message window.
        // Additionally writes the message to the StatusLog.
        protected virtual void DisplayStatusMessage(string status, UpdateType type)
        {
            // If forwarding fails, the catch block posts a second alarm with the raw text, which
            // also relies on UpdateStatus succeeding.
            try
            {
                // Disable special formatting characters in status message
                status = status.Replace("{", "{{").Replace("}", "}}");

                // Forward the status message to the service helper's status
                // message window as well as the console window in interactive mode
                m_serviceHelper.UpdateStatus(type, status + "\r\n\r\n");
            }
            catch (Exception ex)
            {
                HandleException(ex);
                m_serviceHelper.UpdateStatus(UpdateType.Alarm, "Failed to update client status \"" + Common.ToNonNullString(status) + "\" due to an exception: " + ex.Message + "\r\n\r\n");
            }
        }

        // Sends a command request to the service on behalf of the given client.
        public void SendRequest(Guid clientID, IPrincipal principal, string userInput)
        {
            // Unparseable input is silently ignored.
            ClientRequest request = ClientRequest.Parse(userInput);

            if (request is null)
                return;

            // The command is refused only when it is both securable and inaccessible to the
            // principal; commands that are not securable run for anyone.
            if (SecurityProviderUtility.IsResourceSecurable(request.Command) && !SecurityProviderUtility.IsResourceAccessible(request.Command, principal))
            {
                m_serviceHelper.UpdateStatus(clientID, UpdateType.Alarm, "Access to \"" + request.Command + "\" is denied.\r\n\r\n");
                return;
            }

            ClientRequestHandler requestHandler = m_serviceHelper.FindClientRequestHandler(request.Command);

            if (requestHandler is null)
            {
                m_serviceHelper.UpdateStatus(clientID, UpdateType.Alarm, "Command \"" + request.Command + "\" is not supported.\r\n\r\n");
                return;
            }

            // Attaching the principal lets handlers see who issued the request.
            ClientInfo clientInfo = new ClientInfo() { ClientID = clientID };
            clientInfo.SetClientUser(principal);

            ClientRequestInfo requestInfo = new ClientRequestInfo(clientInfo, request);
            requestHandler.HandlerMethod(requestInfo);
        }

        // Disconnects the given client from the service.
        public void DisconnectClient(Guid clientID)
        {
            m_serviceHelper.DisconnectClient(clientID);
        }

        // Sends a response to the client that originated the given request.
        protected virtual void SendResponse(ClientRequestInfo requestInfo, bool success)
        {
            // Sends a response with no attachment and no status text.
            SendResponseWithAttachment(requestInfo, success, null);
        }

        // Sends a response, with an object attachment, to the client that originated the given request.
        protected virtual void SendResponseWithAttachment(ClientRequestInfo requestInfo, bool success, object attachment, string status = null, params object[] args)
        {
            try
            {
                // Send client response
                m_serviceHelper.SendActionableResponse(requestInfo, success, attachment, status, args);

                // Log response to file system
                if (m_serviceHelper.LogStatusUpdates && m_serviceHelper.StatusLog.IsOpen)
                {
                    // Define log message with request information and command completion status
                    string logMessage = requestInfo.Request.Command + (success ? ":Success" : ":Failure");

                    // Arguments of the authorization command may hold secrets
                    string requestArgs = string.Equals(requestInfo.Request.Command, "ManageAuth", StringComparison.OrdinalIgnoreCase) ? "" : requestInfo.Request.Arguments.ToString();

                    // Empty or whitespace arguments add no parentheses. For ManageAuth the
                    // arguments are always omitted.
                    logMessage += string.IsNullOrWhiteSpace(requestArgs) ? "" : "(" + requestArgs + ")";

                    // Append user-defined status message
                    if (status != null)
                    {
                        // Without args the status is appended as-is, so braces in it do not need
                        // escaping.
                        if (args.Length == 0)
                            logMessage += " - " + status;
                        else
                            logMessage += " - " + string.Format(status, args);
                    }

                    // Write entry to log file
                    m_serviceHelper.StatusLog.WriteTimestampedLine(logMessage);
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("Failed to send client response due to an exception: {0}", ex.Message);
                HandleException(new InvalidOperationException(message, ex));
            }
        }

        // Displays the given status message to the user who issued the given request.
        protected virtual void DisplayResponseMessage(ClientRequestInfo requestInfo, string status)
        {
            // Routing through "{0}" keeps braces in secrets or key lists from being parsed as
            // format items.
            DisplayResponseMessage(requestInfo, "{0}", status);
        }

        // Displays the given status message to the user who issued the given request.
        protected virtual void DisplayResponseMessage(ClientRequestInfo requestInfo, string status, params object[] args)
        {
            try
            {
                // Send the status message to the client requesting the information
                m_serviceHelper.UpdateStatus(requestInfo.Sender.ClientID, UpdateType.Information, string.Format("{0}{1}{1}", status, Environment.NewLine), args);
            }
            catch (Exception ex)
            {
                string message = string.Format("Failed to update client status \"{0}\" due to an exception: {1}", Common.ToNonNullString(status), ex.Message);
                HandleException(new InvalidOperationException(message, ex));
            }
        }

        /// <summary>
        /// Allows the service to run in the interactive mode.
        /// </summary>
        /// <param name="args">Arguments for the service.</param>
        internal void StartDebugging(string[] args)
        {
            // OnStart and OnStop are protected, so these wrappers let a console host drive the
            // same start and stop path.
            OnStart(args);
        }

        /// <summary>
        /// Allows the service to stop running in the interactive mode.
        /// </summary>
        internal void StopDebugging()
        {
            OnStop();
        }

        /// <summary>
        /// Executes when a start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically).
        /// Specifies actions to take when the service starts.
        /// </summary>
        /// <param name="args">Data passed by the start command.</param>
        protected override void OnStart(string[] args)
        {
            m_serviceHelper.OnStart(args);
        }

        /// <summary>
        /// Executes when a stop command is sent to the service by the Service Control Manager (SCM).
        /// Specifies actions to take when the service stops running.
        /// </summary>
        protected override void OnStop()
        {
            m_serviceHelper.OnStop();
        }

        /// <summary>
        /// Executes when a pause command is sent to the service by the Service Control Manager (SCM).
        /// Specifies actions to take when a service pauses.
        /// </summary>
        protected override void OnPause()
        {
            m_serviceHelper.OnPause();
        }

        /// <summary>
        /// Executes when a continue command is sent to the service by the Service Control Manager (SCM).
        /// Specifies actions to take when a service resumes normal functioning after being paused.
        /// </summary>
        protected override void OnContinue()
        {
            m_serviceHelper.OnResume();
        }

        /// <summary>
        /// Executes when the system is shutting down.
        /// Specifies what should occur immediately prior to the system shutting down.
        /// </summary>
        protected override void OnShutdown()
        {
            m_serviceHelper.OnShutdown();
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The disposed flag is set in finally, so a throwing component dispose still marks the
            // object disposed and still calls the base Dispose.
            if (!m_disposed)
            {
                try
                {
                    if (disposing && components != null)
                        components.Dispose();

                }
                finally
                {
                    m_disposed = true;          // Prevent duplicate dispose.
                    base.Dispose(disposing);    // Call base class Dispose().
                }
            }
        }

        /// <summary>
        /// BeginInit/EndInit bracket the property assignments so that persisted settings load after
        /// defaults such as file names and categories are set.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            m_serviceHelper = new ServiceHelper(components);
            m_remotingServer = new TcpServer(components);
            ((System.ComponentModel.ISupportInitialize)m_serviceHelper).BeginInit();
            ((System.ComponentModel.ISupportInitialize)m_serviceHelper.ErrorLogger).BeginInit();
            ((System.ComponentModel.ISupportInitialize)m_serviceHelper.ErrorLogger.ErrorLog).BeginInit();
            ((System.ComponentModel.ISupportInitialize)m_serviceHelper.ProcessScheduler).BeginInit();
            ((System.ComponentModel.ISupportInitialize)m_serviceHelper.StatusLog).BeginInit();
            ((System.ComponentModel.ISupportInitialize)m_remotingServer).BeginInit();
            // 
            // m_serviceHelper
            // 
            m_serviceHelper.ErrorLogger.ErrorLog.FileName = "EMCBDataHandler.ErrorLog.txt";
            m_serviceHelper.ErrorLogger.ErrorLog.PersistSettings = true;
            m_serviceHelper.ErrorLogger.ErrorLog.SettingsCategory = "ErrorLog";
            m_serviceHelper.ErrorLogger.PersistSettings = true;
            m_serviceHelper.ParentService = this;
            m_serviceHelper.PersistSettings = true;
            m_serviceHelper.ProcessScheduler.PersistSettings = true;
            m_serviceHelper.ProcessScheduler.SettingsCategory = "ProcessScheduler";
            m_serviceHelper.RemotingServer = m_remotingServer;
            m_serviceHelper.StatusLog.FileName = "EMCBDataHandler.StatusLog.txt";
            m_serviceHelper.StatusLog.PersistSettings = true;
            m_serviceHelper.StatusLog.SettingsCategory = "StatusLog";
            // 
            // m_remotingServer
            // 
            m_remotingServer.ConfigurationString = "Port=8888";
            m_remotingServer.IntegratedSecurity = true;
            m_remotingServer.PayloadAware = true;
            m_remotingServer.PersistSettings = true;
            m_remotingServer.SettingsCategory = "RemotingServer";
            // 
            // EMCBDataHandler
            // 
            ServiceName = "EMCBDataHandler";
            ((System.ComponentModel.ISupportInitialize)m_serviceHelper.ErrorLogger.ErrorLog).EndInit();
            ((System.ComponentModel.ISupportInitialize)m_serviceHelper.ErrorLogger).EndInit();
            ((System.ComponentModel.ISupportInitialize)m_serviceHelper.ProcessScheduler).EndInit();
            ((System.ComponentModel.ISupportInitialize)m_serviceHelper.StatusLog).EndInit();
            ((System.ComponentModel.ISupportInitialize)m_serviceHelper).EndInit();
            ((System.ComponentModel.ISupportInitialize)m_remotingServer).EndInit();
        }

        /// <summary>
        /// Each inner exception of the flattened aggregate is logged separately. SetObserved then
        /// stops the runtime from escalating the failure.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            foreach (Exception ex in e.Exception.Flatten().InnerExceptions)
                HandleException(ex);

            e.SetObserved();
        }

        // Handles service monitor created.
        private void ServiceMonitors_AdapterCreated(object sender, EventArgs<IServiceMonitor> e)
        {
            // Persist settings for all adapters
            e.Argument.PersistSettings = true;
        }

        // Handles service monitor loaded.
        private void ServiceMonitors_AdapterLoaded(object sender, EventArgs<IServiceMonitor> e)
        {
            // Subscriptions are made when the adapter loads. Nothing here unsubscribes them on
            // unload.
            m_serviceHelper.UpdateStatusAppendLine(UpdateType.Information, "{0} has been loaded", e.Argument.GetType().Name);
            e.Argument.StatusUpdate += ServiceMonitor_StatusUpdate;
            e.Argument.ExecutionException += ServiceMonitor_ExecutionException;
        }

        // Handles service monitor unloaded.
        private void ServiceMonitors_AdapterUnloaded(object sender, EventArgs<IServiceMonitor> e)
        {
            m_serviceHelper.UpdateStatusAppendLine(UpdateType.Information, "{0} has been unloaded", e.Argument.GetType().Name);
        }

        // Handles service monitor status update.
        private void ServiceMonitor_StatusUpdate(object sender, EventArgs<UpdateType, string> e)
        {
            // Updates from disabled monitors, or from senders that are not an IServiceMonitor, are
            // dropped.
            if ((sender as IServiceMonitor)?.Enabled ?? false)
                DisplayStatusMessage(e.Argument2, e.Argument1);
        }

        // Handles service monitor execution exceptions.
        private void ServiceMonitor_ExecutionException(object sender, EventArgs<string, Exception> e)
        {
            if ((sender as IServiceMonitor)?.Enabled ?? false)
            {
                Exception ex = e.Argument2;
                string newline = $"{Environment.NewLine}{Environment.NewLine}";

                m_serviceHelper.ErrorLogger.Log(ex);
                m_serviceHelper.UpdateStatus(UpdateType.Alarm, "{0}: {1}", e.Argument1, ex.Message + newline);
            }
        }

        #endregion
        #region [ Static ]

        // Static Fields

        private static readonly ConnectionStringParser<System.Configuration.SettingAttribute, System.ComponentModel.CategoryAttribute> ConnectionStringParser = new();

        #endregion
    }
}
