/*
 * Each test runs a SignalR hub on a free loopback port and a "prod" client host with three
 * pre-cached keys, pushes ValueChanged messages to an environment group, and then polls the cache.
 * The tests expect only "Checkout_prod" to be evicted, the host to start with no server, and
 * eviction to keep working after a server restart on the same port.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Settings.Client.Configuration;

namespace Settings.Client.SignalR.Tests;

/// <summary>The tests' settings server hub: only the group join that the client calls.</summary>
public class SettingsHub : Hub
{
    /// <summary>
    /// Group sends below reach only connections added here, so the environment string the client
    /// passes decides which messages it gets.
    /// </summary>
    public Task JoinEnvironmentGroup(string environment) =>
        Groups.AddToGroupAsync(Context.ConnectionId, environment);
}

public class ValueChangeNotificationTests
{
    [Fact]
    public async Task ValueChangedEvictsOnlyThatFeatureInOwnEnvironment()
    {
        var port = FreePort();
        await using var server = await StartServerAsync(port);
        using var client = await StartClientAsync(port);
        var cache = client.Services.GetRequiredService<IMemoryCache>();

        // The staging send is expected to leave every key cached; only the prod send should evict
        // anything.
        await SendValueChangedAsync(server, "staging");
        await SendValueChangedAsync(server, "prod");

        // Eviction happens after delivery, so the loop polls up to 50 times at 100 ms (about 5 s)
        // and stops once the key is gone.
        for (var i = 0; i < 50 && cache.TryGetValue("Checkout_prod", out _); i++)
        {
            await Task.Delay(100);
        }
        Assert.False(cache.TryGetValue("Checkout_prod", out _));
        Assert.True(cache.TryGetValue("Search_prod", out _));
        Assert.True(cache.TryGetValue("Checkout_staging", out _));
    }

    [Fact]
    public async Task HostStartsWhenServerIsUnreachable()
    {
        // Nothing listens on a fresh free port, so connecting fails; the test expects StartAsync
        // to return anyway with the cache untouched.
        using var client = await StartClientAsync(FreePort());

        Assert.True(client.Services.GetRequiredService<IMemoryCache>().TryGetValue("Checkout_prod", out _));
    }

    // A short outage ends in an automatic reconnect; after 45 seconds automatic reconnect has
    // given up and the connection is closed.
    [Theory]
    [InlineData(0)]
    [InlineData(45)]
    public async Task ValueChangedStillEvictsAfterReconnect(int outageSeconds)
    {
        var port = FreePort();
        var server = await StartServerAsync(port);
        using var client = await StartClientAsync(port);
        var cache = client.Services.GetRequiredService<IMemoryCache>();

        await server.DisposeAsync();
        await Task.Delay(TimeSpan.FromSeconds(outageSeconds));
        await using var restarted = await StartServerAsync(port);

        // Sent until the client, once reconnected, is in the group again.
        for (var i = 0; i < 100 && cache.TryGetValue("Checkout_prod", out _); i++)
        {
            // A send made before the client has rejoined the group is lost, so it repeats up to
            // 100 times, 200 ms apart.
            await SendValueChangedAsync(restarted, "prod");
            await Task.Delay(200);
        }
        Assert.False(cache.TryGetValue("Checkout_prod", out _));
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick an unused port; the listener is closed on return, leaving that
        // port free to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static async Task<WebApplication> StartServerAsync(int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Services.AddSignalR();
        var app = builder.Build();
        app.MapHub<SettingsHub>("/hubs/settings");
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// The anonymous object carries only FeatureName and Environment, and the group name doubles as
    /// the Environment value.
    /// </summary>
    private static Task SendValueChangedAsync(WebApplication server, string group) =>
        server.Services.GetRequiredService<IHubContext<SettingsHub>>().Clients.Group(group)
            .SendAsync("ValueChanged", new { FeatureName = "Checkout", Environment = group });

    private static async Task<IHost> StartClientAsync(int port)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Services.Configure<SettingsClientOptions>(options =>
        {
            options.ServerAddress = $"http://127.0.0.1:{port}";
            options.Environment = "prod";
        });
        builder.Services.AddValuesSignalRNotifications();
        var host = builder.Build();
        var cache = host.Services.GetRequiredService<IMemoryCache>();
        // Entries are set before StartAsync so they exist before any notification can arrive.
        foreach (var key in new[] { "Checkout_prod", "Search_prod", "Checkout_staging" })
        {
            cache.Set(key, "cached");
        }
        await host.StartAsync();
        return host;
    }
}
