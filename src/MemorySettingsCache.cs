using Microsoft.Extensions.Caching.Memory;

namespace Settings.Client.Caching;

/// <summary>
/// <see cref="ISettingsCache" /> over the host's <see cref="IMemoryCache" />, in which the application
/// caches its settings values.
/// </summary>
public sealed class MemorySettingsCache : ISettingsCache
{
    private readonly IMemoryCache _memoryCache;

    /// <summary>
    /// Initializes a new instance of the <see cref="MemorySettingsCache" /> class.
    /// </summary>
    /// <param name="memoryCache">The memory cache that holds the settings values.</param>
    public MemorySettingsCache(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    /// <inheritdoc />
    public void Remove(string key) => _memoryCache.Remove(key);
}
