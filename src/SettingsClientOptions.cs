namespace Settings.Client.Configuration;

/// <summary>
/// Configuration of the settings client.
/// </summary>
public class SettingsClientOptions
{
    /// <summary>The base address of the settings server, e.g. "https://settings.example.com".</summary>
    public string ServerAddress { get; set; } = string.Empty;

    /// <summary>The environment whose settings values the application uses, e.g. "prod".</summary>
    public string Environment { get; set; } = string.Empty;
}
