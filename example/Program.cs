/*
 * Runs a generic host that binds the client options to the "Settings" section and registers
 * SignalR change notifications.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Settings.Client.Configuration;
using Settings.Client.SignalR;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.Configure<SettingsClientOptions>(builder.Configuration.GetSection("Settings"));
builder.Services.AddValuesSignalRNotifications();
builder.Build().Run();
