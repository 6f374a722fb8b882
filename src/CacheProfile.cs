namespace ProductiveInbox.Core.Caching;

/// <summary>
/// A named, reusable cache configuration (expiration + priority), resolved centrally so callers reference
/// a profile name instead of hard-coding TimeSpan values at every call site.
/// </summary>
public sealed class CacheProfile
{
    public CacheProfile(
        string name,
        TimeSpan? absoluteExpiration = null,
        TimeSpan? slidingExpiration = null,
        CachePriority priority = CachePriority.Normal)
    {
        Name = name;
        AbsoluteExpiration = absoluteExpiration;
        SlidingExpiration = slidingExpiration;
        Priority = priority;
    }

    public string Name { get; }

    public TimeSpan? AbsoluteExpiration { get; }

    public TimeSpan? SlidingExpiration { get; }

    public CachePriority Priority { get; }

    /// <summary>
    /// The copy carries no Size or Tags; callers add tags with WithTags.
    /// </summary>
    public CacheEntryOptions ToOptions() => new()
    {
        AbsoluteExpiration = AbsoluteExpiration,
        SlidingExpiration = SlidingExpiration,
        Priority = Priority
    };
}
