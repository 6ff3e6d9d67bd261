/*
 * Hosts the administration web site. An AdminServer builds the credential manager, configurator
 * and device provider from the two stores it is given, registers those instances for dependency
 * injection, and then assembles the request pipeline. WebBuilderExtensions.ConfigureAdmin wires
 * one AdminServer into a web host builder, so ConfigureServices and Configure both work from the
 * same objects. In development, static content comes from the source tree's wwwroot when that
 * folder can be found; otherwise it comes from embedded resources.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EMCBDataHandler.Util;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Gemstone.Web;

namespace EMCBDataHandler.Admin
{
    public class AdminServer
    {
        /// <summary>
        /// DeviceProvider is handed the Configurator built on the line before rather than a new
        /// one, so device and configuration handling share one instance over the configuration
        /// store.
        /// </summary>
        public AdminServer(CredentialStore credentialStore, ConfigurationStore configurationStore)
        {
            CredentialManager = new CredentialManager(credentialStore);
            ConfigurationStore = configurationStore;
            Configurator = new Configurator(configurationStore);
            DeviceProvider = new DeviceProvider(credentialStore, Configurator);
        }
        private CredentialManager CredentialManager { get; }
        private ConfigurationStore ConfigurationStore { get; }
        private Configurator Configurator { get; }
        private DeviceProvider DeviceProvider { get; }
        public void ConfigureServices(IServiceCollection services)
        {
            // These calls register the instances already built in the constructor, not types, so
            // every page that asks for one gets that same object for the life of the host.
            services.AddSingleton(typeof(CredentialManager), CredentialManager);
            services.AddSingleton(typeof(ConfigurationStore), ConfigurationStore);
            services.AddSingleton(typeof(Configurator), Configurator);
            services.AddSingleton(typeof(DeviceProvider), DeviceProvider);
            services.AddRazorPages();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            // Every request except the OpenID return path goes through HTTPS redirection. That
            // path is left out so its POST reaches the handler mapped below unchanged.
            app.UseWhen(context => context.Request.Path != "/auth/openid/return", config => config.UseHttpsRedirection());

            // When the development wwwroot is not used, embedded resources are served instead,
            // mapped at the site root.
            if (!TryUseStaticFiles(app, env))
                app.UseEmbeddedResources(routes => routes.MapEMCBAdmin(""));

            app.UseRouting();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapPost("auth/openid/return", (HttpContext context) =>
                {
                    // The 307 status replaces the 302 set by Redirect, so the client repeats the
                    // POST with its body to this site's authorization page.
                    context.Response.Redirect($"{context.Request.PathBase}/Authorize");
                    context.Response.StatusCode = 307;
                    return Task.CompletedTask;
                });
                endpoints.MapRazorPages();

            });
        }
        private bool TryUseStaticFiles(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Outside development this returns false at once, so deployed hosts always fall back
            // to embedded resources.
            if (!env.IsDevelopment())
                return false;

            // Find the solution root by navigating up until we find the .sln file
            string solutionRoot = AppDomain.CurrentDomain.BaseDirectory ?? "";

            while (!File.Exists(Path.Combine(solutionRoot, "EMCBDataHandler.sln")))
            {
                string parent = Path.GetFullPath(Path.Combine(solutionRoot, ".."));

                // At the file system root, the parent of a folder is that folder itself. The walk
                // therefore ends here with false when no solution file was found on the way up.
                if (parent == solutionRoot)
                    return false;

                solutionRoot = parent;
            }

            // Host the static content as found by walking up to the solution root
            StaticFileOptions options = new StaticFileOptions();
            // For example, if the solution file is found in /src, content is served from
            // /src/EMCBDataHandler/wwwroot.
            string rootPath = Path.Combine(solutionRoot, "EMCBDataHandler", "wwwroot");
            options.FileProvider = new PhysicalFileProvider(rootPath);
            app.UseStaticFiles(options);
            
            return true;
        }
    }

    public static class WebBuilderExtensions
    {
        public static void ConfigureAdmin(this IWebHostBuilder webBuilder, CredentialStore credentialStore, ConfigurationStore configurationStore)
        {
            AdminServer server = new AdminServer(credentialStore, configurationStore);
            // Both callbacks capture the one server, so the registered services and the pipeline
            // come from a single AdminServer over the given stores.
            webBuilder.ConfigureServices((_, serviceCollection) => server.ConfigureServices(serviceCollection));
            webBuilder.Configure((context, app) => server.Configure(app, context.HostingEnvironment));
        }
    }
}
