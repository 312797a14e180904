/*
 * Registers the calendar plugin's authentication, credentials, activity fetcher, data access,
 * service, wizard view model and day view loader with the dependency injection container.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<ManicTime.Office365Calendar.DataAccessApi>();

            services.AddSingleton<Office365CalendarService>();
            // Transient, unlike the others, so each resolve builds a fresh wizard view model
            // instead of sharing one instance.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
        }
    }
}
