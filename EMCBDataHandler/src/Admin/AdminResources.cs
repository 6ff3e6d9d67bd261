using Gemstone.Web;

namespace EMCBDataHandler.Admin
{
    public static class AdminResources
    {
        /// <summary>
        /// Maps the path prefix to the admin site's files under wwwroot, embedded in this assembly.
        /// </summary>
        public static IEmbeddedResourceRouteBuilder MapEMCBAdmin(this IEmbeddedResourceRouteBuilder routes, string pathPrefix) =>
            routes.Map(pathPrefix, "wwwroot", typeof(AdminResources).Assembly);
    }
}
