/*
 * Ties the value change notifier to the settings cache for one configured environment. The
 * constructor subscribes to the notifier's change event, StartAsync connects the notifier when the
 * host starts, and StopAsync disconnects it at shutdown. Each change notification removes one
 * cache entry, keyed by feature and environment. Start, stop and handler failures are logged
 * rather than thrown, so the host keeps running without real-time invalidation.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Settings.Client.Caching;
using Settings.Client.Notifications;

namespace Settings.Client.SignalR;

/// <summary>
/// Background hosted service that listens for feature value change notifications
/// and invalidates cached feature values.
/// </summary>
public sealed class ValuesChangeNotifierHostedService : IHostedService
{
    private readonly IValueChangeNotifier _notifier;
    private readonly ISettingsCache _cache;
    private readonly string _environment;
    private readonly ILogger<ValuesChangeNotifierHostedService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ValuesChangeNotifierHostedService" /> class.
    /// </summary>
    /// <param name="notifier">The value change notifier.</param>
    /// <param name="cache">The settings cache to invalidate.</param>
    /// <param name="environment">The environment to listen to.</param>
    /// <param name="logger">Logger for diagnostic information.</param>
    public ValuesChangeNotifierHostedService(
        IValueChangeNotifier notifier,
        ISettingsCache cache,
        string environment,
        ILogger<ValuesChangeNotifierHostedService> logger
    )
    {
        _notifier = notifier;
        _cache = cache;
        _environment = environment;
        _logger = logger;
        // The handler is attached at construction, before StartAsync, so no notification arriving
        // after the connection opens is missed.
        _notifier.SettingsChanged += OnValueChangedAsync;
    }

    /// <inheritdoc cref="IHostedService.StartAsync" />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Starting settings change notifier for environment: {Environment}", _environment);
            await _notifier.StartAsync(_environment, cancellationToken);
            _logger.LogInformation("Settings change notifier started successfully");
        }
        catch (Exception ex)
        {
            // The exception is swallowed so host startup continues; cached values are then not
            // invalidated by change notifications.
            _logger.LogError(
                ex,
                "Failed to start settings change notifier. Real-time updates will not be available."
            );
        }
    }

    /// <inheritdoc cref="IHostedService.StopAsync" />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Stopping settings change notifier");
            await _notifier.StopAsync(cancellationToken);
            _logger.LogInformation("Settings change notifier stopped successfully");
        }
        catch (Exception ex)
        {
            // Logged as a warning and swallowed so a failed disconnect does not interrupt host
            // shutdown.
            _logger.LogWarning(ex, "Error stopping settings change notifier");
        }
    }

    private Task OnValueChangedAsync(string featureName, string environment)
    {
        try
        {
            _logger.LogInformation(
                "Settings changed notification received for feature '{Feature}' in environment '{Environment}'",
                featureName,
                environment
            );

            // For feature "Checkout" in environment "prod" the key is "Checkout_prod"; removal
            // only takes effect if entries were stored under this same format.
            var cacheKey = featureName + "_" + environment;
            _cache.Remove(cacheKey);

            _logger.LogDebug("Cache invalidated for feature '{Feature}'", featureName);
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown, so they do not surface in the notifier that awaits
            // this handler.
            _logger.LogError(
                ex,
                "Error handling settings change notification for feature '{Feature}'",
                featureName
            );
        }

        return Task.CompletedTask;
    }
}
