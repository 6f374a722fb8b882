namespace ProductiveInbox.Core.Caching;

/// <summary>
/// Configures the central cache: named profiles, the global default, and a size limit. Profiles are
/// pre-seeded with Short/Default/Long/Static so callers can reference a name without registering one.
/// </summary>
public sealed class CachingServiceOptions
{
    private readonly Dictionary<string, CacheProfile> _profiles;

    public CachingServiceOptions()
    {
        // Case-insensitive names, so "short" resolves to the Short profile.
        _profiles = CacheProfiles.CreateDefaults().ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
    }

    public string DefaultProfile { get; set; } = CacheProfiles.Default;

    /// <summary>Global size limit passed to the memory cache.</summary>
    public long? SizeLimit { get; set; }

    public IReadOnlyDictionary<string, CacheProfile> Profiles => _profiles;

    public CachingServiceOptions AddProfile(CacheProfile profile)
    {
        // Adding an existing name replaces it, including a default.
        _profiles[profile.Name] = profile;
        return this;
    }

    public CachingServiceOptions AddProfile(
        string name,
        TimeSpan? absoluteExpiration = null,
        TimeSpan? slidingExpiration = null,
        CachePriority priority = CachePriority.Normal)
    {
        return AddProfile(new CacheProfile(name, absoluteExpiration, slidingExpiration, priority));
    }
}
