namespace Settings.Client.Notifications;

/// <summary>
/// Source of notifications that a feature's settings value has changed on the settings server.
/// </summary>
public interface IValueChangeNotifier
{
    /// <summary>
    /// Event raised when a settings change is detected, with the feature name and the environment.
    /// </summary>
    event Func<string, string, Task>? SettingsChanged;

    /// <summary>
    /// Starts listening for changes in the given environment.
    /// </summary>
    /// <param name="environment">The environment to listen to.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task StartAsync(string environment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops listening for changes.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task StopAsync(CancellationToken cancellationToken = default);
}
