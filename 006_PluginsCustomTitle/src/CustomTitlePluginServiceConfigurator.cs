/*
 * Registers the plugin's services for dependency injection. One CustomTitleRetreiver is registered
 * both as IDocumentRetreiver and as its own type, so both resolve to the same object.
 */
using JumpList;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator {
    private readonly PluginContext
        pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext) {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services) {
        // This same instance is passed into the title retriever and also registered, so the plugin
        // receives the very object the retriever uses.
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        var customTitleRetreiver =
            new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);
        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        services.AddSingleton(jumpListRecentFileRetriever);
        services.AddSingleton(customTitleRetreiver);
    }
}
