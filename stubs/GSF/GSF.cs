// Stand-in for the GSF members that ServiceHost.cs, Logging/DebugLog.cs and the service's own classes
// call; the maker's framework is not served. It is plain: a service helper that raises its start and
// stop events, runs typed commands and writes status, responses and errors to the console and to its
// log files; a TCP server for the remote console; a settings file by category beside the program; and
// the small helpers those use. Nothing of GSF beyond that.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Xml.Linq;
using GSF.Communication;
using GSF.Configuration;
using GSF.IO;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;

namespace GSF
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T argument)
        {
            Argument = argument;
        }

        public T Argument { get; }
    }

    public class EventArgs<T1, T2> : EventArgs
    {
        public EventArgs(T1 argument1, T2 argument2)
        {
            Argument1 = argument1;
            Argument2 = argument2;
        }

        public T1 Argument1 { get; }
        public T2 Argument2 { get; }
    }

    public static class Common
    {
        public static string ToNonNullString(string value) => value ?? string.Empty;
    }

    /// <summary>Parses connection strings into settings marked with the given attributes.</summary>
    public class ConnectionStringParser<TSettingAttribute, TCategoryAttribute> where TSettingAttribute : Attribute where TCategoryAttribute : Attribute
    {
    }
}

namespace GSF.IO
{
    public static class FilePath
    {
        /// <summary>The path, made absolute against the program's folder.</summary>
        public static string GetAbsolutePath(string filePath) =>
            Path.IsPathRooted(filePath) ? filePath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath);
    }

    /// <summary>A text log file beside the program, written a line at a time once open.</summary>
    public class LogFile : ISupportInitialize, IDisposable
    {
        private StreamWriter m_writer;

        public string FileName { get; set; }
        public bool PersistSettings { get; set; }
        public string SettingsCategory { get; set; }
        public bool IsOpen => m_writer != null;

        public void Open()
        {
            lock (this)
                m_writer ??= new StreamWriter(FilePath.GetAbsolutePath(FileName), true, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void WriteTimestampedLine(string text)
        {
            lock (this)
                m_writer?.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}");
        }

        public void Dispose()
        {
            lock (this)
            {
                m_writer?.Dispose();
                m_writer = null;
            }
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
            if (PersistSettings)
                FileName = ConfigurationFile.Current.Settings[SettingsCategory].Persist("FileName", FileName);
        }
    }
}

namespace GSF.Configuration
{
    /// <summary>
    /// Settings by category, kept in "&lt;program&gt;.settings.xml" beside the program.
    /// </summary>
    public class ConfigurationFile
    {
        /// <summary>
        /// Settings are kept in a separate XML file beside the program, named after the entry
        /// assembly, under a "categorizedSettings" element. GSF itself keeps categorized settings
        /// in the application's configuration file.
        /// </summary>
        private static readonly Lazy<ConfigurationFile> s_current = new Lazy<ConfigurationFile>(() =>
            new ConfigurationFile(FilePath.GetAbsolutePath((Assembly.GetEntryAssembly()?.GetName().Name ?? "settings") + ".settings.xml")));

        private ConfigurationFile(string fileName)
        {
            FileName = fileName;
            Reload();
        }

        public static ConfigurationFile Current => s_current.Value;

        public string FileName { get; }

        public CategorizedSettingsSection Settings { get; private set; }

        public void Reload()
        {
            XElement root = File.Exists(FileName) ? XElement.Load(FileName) : new XElement("configuration");
            CategorizedSettingsSection settings = new CategorizedSettingsSection();

            foreach (XElement category in root.Element("categorizedSettings")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                foreach (XElement setting in category.Elements("add"))
                    settings[category.Name.LocalName].Add((string)setting.Attribute("name"), (string)setting.Attribute("value"), (string)setting.Attribute("description"));
            }

            Settings = settings;
        }

        public void Save()
        {
            XElement categories = new XElement("categorizedSettings",
                Settings.Categories.Select(category => new XElement(category.Key,
                    category.Value.Select(setting => new XElement("add",
                        new XAttribute("name", setting.Name),
                        new XAttribute("value", setting.Value ?? ""),
                        new XAttribute("description", setting.Description ?? ""))))));

            new XElement("configuration", categories).Save(FileName);
        }
    }

    public class CategorizedSettingsSection
    {
        internal ConcurrentDictionary<string, CategorizedSettingsElementCollection> Categories { get; } =
            new ConcurrentDictionary<string, CategorizedSettingsElementCollection>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The category's settings; a new category is empty.</summary>
        public CategorizedSettingsElementCollection this[string category] =>
            Categories.GetOrAdd(category, _ => new CategorizedSettingsElementCollection());
    }

    public class CategorizedSettingsElementCollection : IEnumerable<CategorizedSettingsElement>
    {
        private readonly List<CategorizedSettingsElement> m_settings = new List<CategorizedSettingsElement>();

        /// <summary>The setting of that name, or null.</summary>
        public CategorizedSettingsElement this[string name]
        {
            get
            {
                lock (m_settings)
                    return m_settings.FirstOrDefault(setting => string.Equals(setting.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Adds the setting with its default value, unless it is there already.</summary>
        public void Add(string name, object value, string description)
        {
            lock (m_settings)
            {
                if (this[name] is null)
                    m_settings.Add(new CategorizedSettingsElement { Name = name, Value = value?.ToString(), Description = description });
            }
        }

        public void Remove(string name)
        {
            lock (m_settings)
                m_settings.RemoveAll(setting => string.Equals(setting.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The stored value of a component's setting, stored first with the given default.</summary>
        internal string Persist(string name, string value)
        {
            Add(name, value, null);
            return this[name].Value;
        }

        public IEnumerator<CategorizedSettingsElement> GetEnumerator()
        {
            lock (m_settings)
                return m_settings.ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorizedSettingsElement
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
    }
}

namespace GSF.Console
{
    /// <summary>The arguments of a command line.</summary>
    public class Arguments
    {
        private readonly string m_text;

        public Arguments(string text)
        {
            // This stub keeps only the raw text. GSF's Arguments also parses it into named and
            // ordered arguments.
            m_text = text ?? string.Empty;
        }

        public override string ToString() => m_text;

        /// <summary>Splits a command line at white space, keeping quoted text together.</summary>
        public static string[] ToArgs(string commandLine)
        {
            List<string> args = new List<string>();
            StringBuilder arg = new StringBuilder();
            bool quoted = false, started = false;

            foreach (char c in commandLine ?? string.Empty)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    started = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (started)
                        args.Add(arg.ToString());

                    arg.Clear();
                    started = false;
                }
                else
                {
                    arg.Append(c);
                    started = true;
                }
            }

            if (started)
                args.Add(arg.ToString());

            return args.ToArray();
        }
    }
}

namespace GSF.Security
{
    /// <summary>No security provider is configured, so no command is securable.</summary>
    public static class SecurityProviderUtility
    {
        public static bool IsResourceSecurable(string resource) => false;

        public static bool IsResourceAccessible(string resource, IPrincipal principal) => true;
    }
}

namespace GSF.Communication
{
    public interface IServer
    {
        event EventHandler<EventArgs<Guid>> ClientConnected;

        void Start();

        bool DisconnectOne(Guid clientID);
    }

    public class TransportProvider<T>
    {
        public Guid ID { get; set; }
        public T Provider { get; set; }
    }

    /// <summary>Accepts TCP clients on the port of its configuration string, e.g. "Port=8888".</summary>
    public class TcpServer : Component, IServer, ISupportInitialize
    {
        private readonly ConcurrentDictionary<Guid, TransportProvider<Socket>> m_clients = new ConcurrentDictionary<Guid, TransportProvider<Socket>>();
        private TcpListener m_listener;

        public TcpServer(IContainer container)
        {
            container?.Add(this);
        }

        public event EventHandler<EventArgs<Guid>> ClientConnected;

        public string ConfigurationString { get; set; }
        /// <summary>
        /// IntegratedSecurity and PayloadAware are stored here but never used. GSF's TcpServer uses
        /// them for a Windows authentication handshake and for framing each message with a payload
        /// header.
        /// </summary>
        public bool IntegratedSecurity { get; set; }
        public bool PayloadAware { get; set; }
        public bool PersistSettings { get; set; }
        public string SettingsCategory { get; set; }

        public void Start()
        {
            string port = (ConfigurationString ?? "").Split(';').Select(part => part.Split('='))
                .Where(pair => pair.Length == 2 && pair[0].Trim().Equals("Port", StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair[1].Trim()).FirstOrDefault();

            m_listener = new TcpListener(IPAddress.Any, int.Parse(port ?? throw new InvalidOperationException("The configuration string names no port.")));
            m_listener.Start();
            m_listener.BeginAcceptSocket(OnAccept, m_listener);
        }

        public bool TryGetClient(Guid clientID, out TransportProvider<Socket> client) => m_clients.TryGetValue(clientID, out client);

        public bool DisconnectOne(Guid clientID)
        {
            if (!m_clients.TryRemove(clientID, out TransportProvider<Socket> client))
                return false;

            client.Provider.Close();
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            m_listener?.Stop();

            foreach (Guid clientID in m_clients.Keys)
                DisconnectOne(clientID);

            base.Dispose(disposing);
        }

        private void OnAccept(IAsyncResult result)
        {
            TcpListener listener = (TcpListener)result.AsyncState;
            Socket socket;

            try
            {
                socket = listener.EndAcceptSocket(result);
                listener.BeginAcceptSocket(OnAccept, listener);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // Accepted sockets are only stored and are never read, so no command arrives from a
            // remote client. GSF's TcpServer receives each client's data and raises events for it.
            TransportProvider<Socket> client = new TransportProvider<Socket> { ID = Guid.NewGuid(), Provider = socket };
            m_clients[client.ID] = client;
            ClientConnected?.Invoke(this, new EventArgs<Guid>(client.ID));
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
            if (PersistSettings)
                ConfigurationString = ConfigurationFile.Current.Settings[SettingsCategory].Persist("ConfigurationString", ConfigurationString);
        }
    }
}

namespace GSF.ServiceProcess
{
    public enum UpdateType
    {
        Information,
        Warning,
        Alarm
    }

    public class ClientInfo
    {
        public Guid ClientID { get; set; }
        public IPrincipal ClientUser { get; private set; }

        public void SetClientUser(IPrincipal principal) => ClientUser = principal;
    }

    /// <summary>A typed command: its name and the text of its arguments.</summary>
    public class ClientRequest
    {
        public string Command { get; private set; }
        public GSF.Console.Arguments Arguments { get; private set; }

        /// <summary>Null for empty input.</summary>
        public static ClientRequest Parse(string text)
        {
            string line = text?.Trim();

            if (string.IsNullOrEmpty(line))
                return null;

            int end = line.IndexOfAny(new[] { ' ', '\t' });

            return new ClientRequest
            {
                Command = end < 0 ? line : line.Substring(0, end),
                Arguments = new GSF.Console.Arguments(end < 0 ? "" : line.Substring(end + 1).Trim())
            };
        }
    }

    public class ClientRequestInfo
    {
        public ClientRequestInfo(ClientInfo sender, ClientRequest request)
        {
            Sender = sender;
            Request = request;
        }

        public ClientInfo Sender { get; }
        public ClientRequest Request { get; }
    }

    public class ClientRequestHandler
    {
        public ClientRequestHandler(string command, string commandDescription, Action<ClientRequestInfo> handlerMethod)
        {
            Command = command;
            CommandDescription = commandDescription;
            HandlerMethod = handlerMethod;
        }

        public string Command { get; }
        public string CommandDescription { get; }
        public Action<ClientRequestInfo> HandlerMethod { get; }
    }

    public interface IServiceMonitor
    {
        event EventHandler<EventArgs<UpdateType, string>> StatusUpdate;
        event EventHandler<EventArgs<string, Exception>> ExecutionException;

        bool Enabled { get; }
        bool PersistSettings { get; set; }
    }

    public class ProcessScheduler : ISupportInitialize
    {
        public bool PersistSettings { get; set; }
        public string SettingsCategory { get; set; }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }

    public class ErrorLogger : ISupportInitialize
    {
        public bool PersistSettings { get; set; }
        public LogFile ErrorLog { get; } = new LogFile();

        /// <summary>Writes the exception to the console and, when open, to the error log.</summary>
        public void Log(Exception ex)
        {
            // This stub writes only to standard error and to the error log file. GSF's ErrorLogger
            // can also log to the Windows event log, by e-mail and as a screenshot.
            System.Console.Error.WriteLine(ex);
            ErrorLog.WriteTimestampedLine(ex.ToString());
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }

    /// <summary>
    /// Runs a service: raises ServiceStarted and ServiceStopping, runs the typed commands of its
    /// handlers, and writes status updates and responses to the console and, when open, to the
    /// status log.
    /// </summary>
    public class ServiceHelper : Component, ISupportInitialize
    {
        public ServiceHelper(IContainer container)
        {
            container?.Add(this);
        }

        public event EventHandler ServiceStarted;
        public event EventHandler ServiceStopping;

        public ServiceBase ParentService { get; set; }
        public bool PersistSettings { get; set; }
        public bool LogStatusUpdates { get; set; } = true;
        public IServer RemotingServer { get; set; }
        public List<ClientRequestHandler> ClientRequestHandlers { get; } = new List<ClientRequestHandler>();
        public ErrorLogger ErrorLogger { get; } = new ErrorLogger();
        public ProcessScheduler ProcessScheduler { get; } = new ProcessScheduler();
        public LogFile StatusLog { get; } = new LogFile();

        public void OnStart(string[] args)
        {
            StatusLog.Open();
            ErrorLogger.ErrorLog.Open();
            RemotingServer?.Start();
            ServiceStarted?.Invoke(this, EventArgs.Empty);
            UpdateStatus(UpdateType.Information, "{0} started.{1}{1}", ParentService?.ServiceName, Environment.NewLine);
        }

        public void OnStop()
        {
            ServiceStopping?.Invoke(this, EventArgs.Empty);
            UpdateStatus(UpdateType.Information, "{0} stopped.{1}{1}", ParentService?.ServiceName, Environment.NewLine);
            StatusLog.Dispose();
            ErrorLogger.ErrorLog.Dispose();
        }

        public void OnPause()
        {
        }

        public void OnResume()
        {
        }

        public void OnShutdown() => OnStop();

        public ClientRequestHandler FindClientRequestHandler(string command) =>
            ClientRequestHandlers.FirstOrDefault(handler => string.Equals(handler.Command, command, StringComparison.OrdinalIgnoreCase));

        public void DisconnectClient(Guid clientID) => RemotingServer?.DisconnectOne(clientID);

        public void UpdateStatus(UpdateType type, string status, params object[] args) => UpdateStatus(Guid.Empty, type, status, args);

        public void UpdateStatus(Guid clientID, UpdateType type, string status, params object[] args)
        {
            // The clientID and type arguments are ignored here, so every update goes only to this
            // process's console and status log. GSF's ServiceHelper also sends status updates to
            // the connected remote clients.
            string text = string.Format(status, args);
            System.Console.Write(text);

            if (LogStatusUpdates)
                StatusLog.WriteTimestampedLine(text.TrimEnd());
        }

        public void UpdateStatusAppendLine(UpdateType type, string status, params object[] args) =>
            UpdateStatus(type, status + Environment.NewLine, args);

        /// <summary>Tells the client how its command ended, with the status text when there is one.</summary>
        public void SendActionableResponse(ClientRequestInfo requestInfo, bool success, object attachment, string status, params object[] args)
        {
            // The attachment is ignored, and the response is printed locally rather than sent back
            // to the requesting client as GSF does.
            string outcome = $"{requestInfo.Request.Command}:{(success ? "Success" : "Failure")}";
            string text = status is null ? outcome : outcome + " - " + (args.Length == 0 ? status : string.Format(status, args));
            UpdateStatus(requestInfo.Sender.ClientID, success ? UpdateType.Information : UpdateType.Alarm, "{0}{1}{1}", text, Environment.NewLine);
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }

    /// <summary>A log4net appender that hands each event to the service helper's status.</summary>
    public class ServiceHelperAppender : AppenderSkeleton
    {
        private readonly ServiceHelper m_serviceHelper;

        public ServiceHelperAppender(ServiceHelper serviceHelper)
        {
            m_serviceHelper = serviceHelper;
            Layout = new PatternLayout("%message%newline");
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            UpdateType type = loggingEvent.Level >= Level.Error ? UpdateType.Alarm : loggingEvent.Level >= Level.Warn ? UpdateType.Warning : UpdateType.Information;
            m_serviceHelper.UpdateStatus(type, "{0}", RenderLoggingEvent(loggingEvent) + loggingEvent.GetExceptionString());
        }
    }
}
