namespace Settings.Client.SignalR;

/// <summary>
/// Represents a message indicating a change in a setting value, including feature name, environment, scope key/value,
/// and the timestamp of the change.
/// </summary>
/// <remarks>This record is typically used to notify systems or components about updates to configuration values
/// associated with specific features and scopes. All properties are immutable and default to empty strings if not
/// specified. This type is suitable for serialization and transmission in event-driven architectures or configuration
/// management scenarios.</remarks>
internal record ValueChangedMessage
{
    /// <summary>The name of the feature to which the setting applies.</summary>
    public string FeatureName { get; init; } = string.Empty;

    /// <summary>The environment in which the setting change occurred (e.g., "Production", "Staging").</summary>
    public string Environment { get; init; } = string.Empty;

    /// <summary>The key of the scope associated with the setting.</summary>
    public string ScopeKey { get; init; } = string.Empty;

    /// <summary>The value of the scope associated with the setting.</summary>
    public string ScopeValue { get; init; } = string.Empty;

    /// <summary>The timestamp indicating when the setting value was changed.</summary>
    public string Timestamp { get; init; } = string.Empty;
}
