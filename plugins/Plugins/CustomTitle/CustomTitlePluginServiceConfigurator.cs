/*
 * Builds one jump list retriever and one title retriever that wraps it, using the plugin's
 * assembly and content directories, and registers both instances as singletons.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using JumpList;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

#pragma warning disable CS8081,CS1591

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);
            // Registering these exact instances means the plugin's constructor receives the
            // objects wired together here.
            services.AddSingleton(jumpListRecentFileRetriever);
            services.AddSingleton(customTitleRetreiver);
            // The same title retriever object is also exposed as IDocumentRetreiver, so both
            // lookups resolve to one shared instance.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        }
    }
}
