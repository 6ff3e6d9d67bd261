/*
 * Builds a single provider that serves streams for request paths from resources embedded in
 * assemblies.
 */
using System.IO;
using System.Reflection;

namespace Gemstone.Web
{
    public delegate Stream EmbeddedResourceProvider(string path);

    public interface IEmbeddedResourceRouteBuilder
    {
        /// <summary>
        /// Returns a builder so calls can be chained before Build.
        /// </summary>
        IEmbeddedResourceRouteBuilder Map(string pathPrefix, string resourcePrefix, Assembly resourceAssembly);
        EmbeddedResourceProvider Build();
    }
}
