namespace ProductiveInbox.Core.Caching;

/// <summary>
/// Canonical key/tag naming for entity caching, so every writer always invalidates the exact entries a
/// reader cached. Generic over the entity type (tags carry the type name) rather than over a raw string.
/// </summary>
public static class EntityCacheKeys<TEntity>
{
    /// <summary>
    /// Uses the full type name, so same-named types in different namespaces keep their own keys and tags.
    /// </summary>
    private static readonly string TypeName = typeof(TEntity).FullName ?? typeof(TEntity).Name;

    public static string EntityTag => TypeName;

    public static string IdTag(object id) => $"{TypeName}:{CacheKeyNormalizer.ToKeyPart(id)}";

    public static string ById(object id) => $"entity:{TypeName}:{CacheKeyNormalizer.ToKeyPart(id)}";

    /// <summary>Key for a cached full/unfiltered list of the entity type.</summary>
    public static string All() => $"entity:{TypeName}:all";
}
