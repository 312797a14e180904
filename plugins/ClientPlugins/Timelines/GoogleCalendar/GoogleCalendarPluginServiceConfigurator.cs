/*
 * Adds the Google Calendar plugin's services to the dependency injection container. The view model
 * is transient and all the other services are singletons.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Built by a factory because the service needs the plugin's content directory, which comes
        // from the plugin context rather than the container.
        services.AddSingleton(provider => new GoogleCalendarService(pluginContext.ContentDir, provider.GetRequiredService<GlobalAppSettings>()));
        services.AddSingleton<GoogleCalendarImporter>();

        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // Transient, so each wizard opening gets a fresh view model instead of reusing earlier
        // state.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
