namespace Settings.Client.Caching;

/// <summary>
/// Cache of the settings values that the application has read from the settings server.
/// </summary>
public interface ISettingsCache
{
    /// <summary>
    /// Evicts the cached value stored under the given key, if any.
    /// </summary>
    /// <param name="key">The cache key, e.g. "Checkout_prod" for feature "Checkout" in "prod".</param>
    void Remove(string key);
}
