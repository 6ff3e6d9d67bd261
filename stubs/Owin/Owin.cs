// Stand-in for the members of the Owin, Microsoft.Owin and Microsoft.Owin.Hosting packages that
// EMCBDataHandler and EMCBDataHandlerWebAPI call; those packages cannot be restored here.
// WebApp.Start serves each request through System.Net.HttpListener: the request's method, path, headers and body go in, the middleware chain
// registered with app.Use runs in order, and its status, reason phrase and body come out. A request that
// reaches the end of the chain gets 404, as OWIN does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(Type middlewareType, params object[] args);
    }

    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args) where T : OwinMiddleware =>
            app.Use(typeof(T), args);
    }
}

namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
    }

    public interface IOwinRequest
    {
        string Method { get; }
        PathString Path { get; }
        string ContentType { get; }
        IHeaderDictionary Headers { get; }
        Stream Body { get; set; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        string Protocol { get; set; }
        Stream Body { get; set; }
        Task WriteAsync(string text);
    }

    public interface IHeaderDictionary
    {
        /// <summary>The header's values joined by commas, or null when it is missing.</summary>
        string this[string key] { get; }

        /// <summary>The header's values, or null when it is missing.</summary>
        IList<string> GetValues(string key);
    }

    public struct PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public bool HasValue => !string.IsNullOrEmpty(Value);

        public override string ToString() => Value ?? string.Empty;
    }

    internal sealed class OwinContext : IOwinContext, IOwinRequest, IOwinResponse, IHeaderDictionary
    {
        private readonly HttpListenerRequest m_request;

        public OwinContext(HttpListenerRequest request)
        {
            m_request = request;
            Body = request.InputStream;
            ResponseBody = new MemoryStream();
        }

        public IOwinRequest Request => this;
        public IOwinResponse Response => this;

        public string Method => m_request.HttpMethod;
        /// <summary>
        /// This is the whole absolute path of the URL, including any path of the listening prefix.
        /// Microsoft.Owin's HttpListener host puts that prefix path in PathBase and only the
        /// remainder in Path.
        /// </summary>
        public PathString Path => new PathString(m_request.Url.AbsolutePath);
        public string ContentType => m_request.ContentType;
        public IHeaderDictionary Headers => this;
        public Stream Body { get; set; }

        public int StatusCode { get; set; } = 200;
        public string ReasonPhrase { get; set; }
        public string Protocol { get; set; }
        public Stream ResponseBody { get; set; }

        Stream IOwinResponse.Body
        {
            get => ResponseBody;
            set => ResponseBody = value;
        }

        public string this[string key] => m_request.Headers[key];

        public IList<string> GetValues(string key) => m_request.Headers.GetValues(key)?.ToList();

        public Task WriteAsync(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            return ResponseBody.WriteAsync(data, 0, data.Length);
        }
    }

    // The end of every chain.
    internal sealed class NotFoundMiddleware : OwinMiddleware
    {
        public NotFoundMiddleware() : base(null)
        {
        }

        public override Task Invoke(IOwinContext context)
        {
            context.Response.StatusCode = 404;
            context.Response.ReasonPhrase = "Not Found";
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        public static IDisposable Start(string url, Action<global::Owin.IAppBuilder> startup)
        {
            StartOptions options = new StartOptions();
            options.Urls.Add(url);
            return Start(options, startup);
        }

        public static IDisposable Start(StartOptions options, Action<global::Owin.IAppBuilder> startup)
        {
            AppBuilder app = new AppBuilder();
            startup(app);
            OwinMiddleware first = app.Build();

            HttpListener listener = new HttpListener();

            foreach (string url in options.Urls)
                listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");

            listener.Start();
            Task.Run(() => ServeAsync(listener, first));
            return listener;
        }

        private static async Task ServeAsync(HttpListener listener, OwinMiddleware first)
        {
            while (listener.IsListening)
            {
                HttpListenerContext listenerContext;

                try
                {
                    listenerContext = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(() => ServeOneAsync(listenerContext, first));
            }
        }

        private static async Task ServeOneAsync(HttpListenerContext listenerContext, OwinMiddleware first)
        {
            HttpListenerResponse response = listenerContext.Response;

            try
            {
                OwinContext context = new OwinContext(listenerContext.Request);
                // The whole response body is buffered and sent only after the chain returns. With
                // Microsoft.Owin's HttpListener host, the response body writes through to the
                // connection as it is written.
                MemoryStream body = (MemoryStream)context.ResponseBody;
                await first.Invoke(context);

                response.StatusCode = context.StatusCode;

                if (context.ReasonPhrase != null)
                    response.StatusDescription = context.ReasonPhrase;

                response.ContentLength64 = body.Length;
                body.WriteTo(response.OutputStream);
            }
            catch (Exception ex)
            {
                // An unhandled exception here gives 500 with the exception text as the body.
                // Microsoft.Owin's host ends the response without sending exception details.
                response.StatusCode = 500;
                byte[] text = Encoding.UTF8.GetBytes(ex.ToString());
                response.OutputStream.Write(text, 0, text.Length);
            }
            finally
            {
                response.Close();
            }
        }

        private sealed class AppBuilder : global::Owin.IAppBuilder
        {
            private readonly List<(Type Type, object[] Args)> m_middleware = new List<(Type, object[])>();

            public global::Owin.IAppBuilder Use(Type middlewareType, params object[] args)
            {
                m_middleware.Add((middlewareType, args));
                return this;
            }

            public OwinMiddleware Build()
            {
                OwinMiddleware next = new NotFoundMiddleware();

                for (int i = m_middleware.Count - 1; i >= 0; i--)
                    next = (OwinMiddleware)Activator.CreateInstance(m_middleware[i].Type, new object[] { next }.Concat(m_middleware[i].Args).ToArray());

                return next;
            }
        }
    }
}
