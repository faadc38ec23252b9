using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Settings.Client.Configuration;
using Settings.Client.Notifications;

namespace Settings.Client.SignalR;

/// <summary>
/// SignalR implementation of <see cref="IValueChangeNotifier" /> that listens for real-time
/// feature value change notifications.
/// </summary>
public sealed class SignalRValueChangeNotifier : IValueChangeNotifier, IAsyncDisposable
{
    private readonly HubConnection _hubConnection;
    private readonly ILogger<SignalRValueChangeNotifier> _logger;
    private string _environment = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="SignalRValueChangeNotifier" /> class.
    /// </summary>
    /// <param name="options">The settings client configuration.</param>
    /// <param name="logger">Logger for diagnostic information.</param>
    public SignalRValueChangeNotifier(IOptions<SettingsClientOptions> options, ILogger<SignalRValueChangeNotifier> logger)
    {
        _logger = logger;

        var hubUrl = options.Value.ServerAddress.TrimEnd('/') + "/hubs/settings";
        _hubConnection = new HubConnectionBuilder()
            .WithUrl(hubUrl)
            .WithAutomaticReconnect()
            .Build();

        // Handlers run on the connection's receive loop; a slow or throwing subscriber delays or
        // faults the handling of this message.
        _hubConnection.On<ValueChangedMessage>("ValueChanged", async message =>
        {
            _logger.LogInformation(
                "Received ValueChanged notification for feature '{Feature}' in environment '{Environment}', scope: {ScopeKey}={ScopeValue}",
                message.FeatureName,
                message.Environment,
                message.ScopeKey,
                message.ScopeValue);

            // With no subscriber the message is only logged. A multicast delegate awaited this way
            // returns only the last handler's task, so earlier subscribers are not awaited.
            if (SettingsChanged is not null)
            {
                await SettingsChanged(message.FeatureName, message.Environment);
            }
        });

        _hubConnection.Reconnecting += error =>
        {
            _logger.LogWarning(error, "SignalR connection lost, reconnecting...");
            return Task.CompletedTask;
        };

        // A reconnected connection has a new ID and is in no group, so the group is joined again.
        _hubConnection.Reconnected += async connectionId =>
        {
            _logger.LogInformation("SignalR reconnected with connection ID: {ConnectionId}", connectionId);
            await _hubConnection.InvokeAsync("JoinEnvironmentGroup", _environment);
            _logger.LogInformation("Joined environment group: {Environment}", _environment);
        };

        // This fires with an error when automatic reconnect has given up; the connection is then
        // started again every 5 seconds until it is back. A stop fires it without an error.
        _hubConnection.Closed += async error =>
        {
            _logger.LogError(error, "SignalR connection closed");
            while (error is not null && _hubConnection.State == HubConnectionState.Disconnected)
            {
                await Task.Delay(5000);
                try
                {
                    await StartAsync(_environment);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception)
                {
                    // StartAsync has logged the failure; it is tried again after the delay.
                }
            }
        };
    }

    /// <summary>
    /// Event raised when a settings change is detected.
    /// </summary>
    public event Func<string, string, Task>? SettingsChanged;

    /// <summary>
    /// Starts the notifier by establishing a SignalR connection and joining the appropriate group.
    /// </summary>
    /// <param name="environment">The environment to listen to.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task StartAsync(string environment, CancellationToken cancellationToken = default)
    {
        try
        {
            await _hubConnection.StartAsync(cancellationToken);

            _logger.LogInformation("SignalR connection started");

            _environment = environment;
            await _hubConnection.InvokeAsync("JoinEnvironmentGroup", environment, cancellationToken);
            _logger.LogInformation("Joined environment group: {Environment}", environment);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start SignalR connection");
            throw;
        }
    }

    /// <summary>
    /// Stops the notifier and closes the SignalR connection.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Stopping is skipped in any other state, including Reconnecting, so a connection that
            // is reconnecting is left to DisposeAsync.
            if (_hubConnection.State == HubConnectionState.Connected)
            {
                await _hubConnection.StopAsync(cancellationToken);
                _logger.LogInformation("SignalR connection stopped");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping SignalR connection");
        }
    }

    /// <summary>
    /// Disposes the SignalR connection.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Stop runs before dispose so a connected session is closed through StopAsync, which logs
        // failures instead of throwing.
        await StopAsync();
        await _hubConnection.DisposeAsync();
    }
}
