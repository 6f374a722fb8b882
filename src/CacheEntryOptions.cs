namespace ProductiveInbox.Core.Caching;

/// <summary>
/// Describes how a cached entry should be stored and invalidated. Tags enable group invalidation
/// (e.g. evict everything carrying the "Account" tag).
/// </summary>
public sealed class CacheEntryOptions
{
    /// <summary>Entry expires this long after creation. Null means no absolute expiry.</summary>
    public TimeSpan? AbsoluteExpiration { get; init; }

    /// <summary>Entry expires after this long without being read. Null disables sliding expiration.</summary>
    public TimeSpan? SlidingExpiration { get; init; }

    /// <summary>
    /// Passed through to the store unchanged; this type adds no meaning of its own to the priority
    /// value.
    /// </summary>
    public CachePriority Priority { get; init; } = CachePriority.Normal;

    /// <summary>Logical size counted against a configured global size limit.</summary>
    public int? Size { get; init; }

    /// <summary>
    /// Never null by default, so the empty-tag paths can test Count without a null check.
    /// </summary>
    public IReadOnlyCollection<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// When false (the default), a result that is an empty collection is not cached. Set true only for
    /// caches that need to distinguish "empty" from "no cache entry".
    /// </summary>
    public bool CacheEmptyCollections { get; init; }

    /// <summary>Returns a copy of these options with the supplied tags added (de-duplicated).</summary>
    public CacheEntryOptions WithTags(params string[] additionalTags)
    {
        // An empty call returns the same instance rather than a copy, so callers must not rely on
        // getting a fresh object.
        if (additionalTags is null || additionalTags.Length == 0)
        {
            return this;
        }

        // Ordinal set drops exact duplicates only; tags differing by case stay separate.
        var tags = new HashSet<string>(Tags, StringComparer.Ordinal);
        foreach (var tag in additionalTags)
        {
            // Null and empty tags are skipped so they never become a matchable tag.
            if (!string.IsNullOrEmpty(tag))
            {
                tags.Add(tag);
            }
        }

        return new CacheEntryOptions
        {
            AbsoluteExpiration = AbsoluteExpiration,
            SlidingExpiration = SlidingExpiration,
            Priority = Priority,
            Size = Size,
            Tags = tags.ToArray(),
            CacheEmptyCollections = CacheEmptyCollections
        };
    }
}
