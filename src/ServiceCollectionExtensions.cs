using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Settings.Client.Caching;
using Settings.Client.Configuration;
using Settings.Client.Notifications;

namespace Settings.Client.SignalR;

/// <summary>
/// Extension methods for registering SignalR notification services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds SignalR-based value change notifications.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <returns>The service collection for fluent configuration.</returns>
    public static IServiceCollection AddValuesSignalRNotifications(this IServiceCollection services)
    {
        // The cache is the host's IMemoryCache unless the caller registered an ISettingsCache.
        services.AddMemoryCache();
        services.TryAddSingleton<ISettingsCache, MemorySettingsCache>();
        services.AddSingleton<SignalRValueChangeNotifier>();
        services.AddSingleton<IValueChangeNotifier>(sp => sp.GetRequiredService<SignalRValueChangeNotifier>());
        // A factory is used because the hosted service takes the environment as a plain string
        // read from options, which the container cannot supply on its own.
        services.AddHostedService(sp =>
        {
            var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<SettingsClientOptions>>().Value;
            var notifier = sp.GetRequiredService<IValueChangeNotifier>();
            var cache = sp.GetRequiredService<ISettingsCache>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ValuesChangeNotifierHostedService>>();
            return new ValuesChangeNotifierHostedService(notifier, cache, options.Environment, logger);
        });
        return services;
    }
}
