// Stand-in for the settings server, which is not in this repository: only the hub that the client
// library joins, and POST /values, which sends a ValueChanged message to one environment's group.
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<SettingsHub>("/hubs/settings");
app.MapPost("/values", async (ValueChanged change, IHubContext<SettingsHub> hub) =>
{
    await hub.Clients.Group(change.Environment)
        .SendAsync("ValueChanged", change with { Timestamp = DateTime.UtcNow.ToString("O") });
    return Results.Accepted();
});
app.Run();

/// <summary>A changed settings value, as posted to /values and sent to the clients.</summary>
record ValueChanged(string FeatureName, string Environment, string ScopeKey, string ScopeValue, string Timestamp = "");

/// <summary>The settings hub: clients join the group of their environment.</summary>
class SettingsHub : Hub
{
    public Task JoinEnvironmentGroup(string environment) =>
        Groups.AddToGroupAsync(Context.ConnectionId, environment);
}
