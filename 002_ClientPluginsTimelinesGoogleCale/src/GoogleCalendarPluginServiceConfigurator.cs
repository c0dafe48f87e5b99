/*
 * Registers the plugin's services with the dependency injection container.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
             // The calendar service is built here from the plugin's ContentDir and shared as one
             // instance.
             services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
            // Transient, so each resolution returns a new wizard view model; the other services
            // are singletons.
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
        }
    }
}
