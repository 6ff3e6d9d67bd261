/*
 * Serves files embedded in assemblies as answers to GET requests in an ASP.NET Core pipeline.
 * UseEmbeddedResources lets the caller record routes on an EmbeddedResourceRouteBuilder and builds
 * from them a provider that turns a request path into a resource stream. It then adds a middleware
 * that writes that stream with a content type taken from the path's extension. The routes are
 * fixed once the middleware is added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace Gemstone.Web
{
    /// <summary>
    /// Records routes from request path prefixes to embedded resource name prefixes; the first
    /// route whose path prefix matches a request serves it.
    /// </summary>
    public class EmbeddedResourceRouteBuilder : IEmbeddedResourceRouteBuilder
    {
        private List<(string PathPrefix, string ResourcePrefix, Assembly Assembly)> Routes { get; } = new();

        public IEmbeddedResourceRouteBuilder Map(string pathPrefix, string resourcePrefix, Assembly resourceAssembly)
        {
            // Normalizes both prefixes, so "admin/" and "/admin" both become "/admin", and
            // "wwwroot/" becomes "wwwroot"; a request for "/admin/app.js" is then looked up as the
            // resource "wwwroot/app.js".
            Routes.Add(("/" + pathPrefix.Trim('/'), resourcePrefix.TrimEnd('/'), resourceAssembly));
            return this;
        }

        public EmbeddedResourceProvider Build()
        {
            // The provider works on a copy, so routes mapped after Build are not seen by it.
            var routes = Routes.ToList();

            return path =>
            {
                foreach (var (pathPrefix, resourcePrefix, assembly) in routes)
                {
                    // The test is ordinal and case-sensitive and not bound to a path segment, so
                    // the prefix "/admin" also matches "/administrator", leaving "istrator" as the
                    // rest.
                    if (!path.StartsWith(pathPrefix, StringComparison.Ordinal))
                        continue;

                    string rest = path.Substring(pathPrefix.Length).TrimStart('/');

                    // A path equal to the prefix leaves the rest empty and is skipped, and a route
                    // with no such resource falls through to the next route.
                    if (rest.Length > 0 && assembly.GetManifestResourceStream(resourcePrefix + "/" + rest) is Stream stream)
                        return stream;
                }

                return null;
            };
        }
    }

    public static class EmbeddedResourceExtensions
    {
        /// <summary>
        /// Answers a GET with the embedded resource that the routes find for its path, or passes
        /// the request on when there is none.
        /// </summary>
        public static IApplicationBuilder UseEmbeddedResources(this IApplicationBuilder app, Action<IEmbeddedResourceRouteBuilder> configureRoutes)
        {
            EmbeddedResourceRouteBuilder builder = new();
            configureRoutes(builder);
            EmbeddedResourceProvider provider = builder.Build();
            FileExtensionContentTypeProvider contentTypes = new();

            return app.Use(async (context, next) =>
            {
                string path = context.Request.Path.Value ?? "";

                // Requests other than GET, and paths no route can serve, go on to the next
                // middleware untouched.
                if (!HttpMethods.IsGet(context.Request.Method) || provider(path) is not Stream stream)
                {
                    await next();
                    return;
                }

                await using (stream)
                {
                    // The content type is chosen by the extension of the request path, such as
                    // ".js" or ".css"; an unknown extension is sent as application/octet-stream.
                    context.Response.ContentType = contentTypes.TryGetContentType(path, out string contentType) ? contentType : "application/octet-stream";
                    await stream.CopyToAsync(context.Response.Body, context.RequestAborted);
                }
            });
        }
    }
}
