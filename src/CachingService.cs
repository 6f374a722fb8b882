/*
 * Wraps a cache store with read-through loading. A lookup that misses takes a per-key lock, checks
 * the store again and runs the factory. It stores the result only if it passes the caching rules:
 * not null, accepted by the caller's predicate, and the empty-collection rule. Entity helpers
 * build keys and tags through EntityCacheKeys, so entries can be evicted per type or per id. The
 * batch helper serves cached entities first and loads only the misses in one call.
 */
using System.Collections;
using Microsoft.Extensions.Caching.Memory;

namespace ProductiveInbox.Core.Caching;

public class CachingService : ICachingService
{
    public delegate Task<T> AsyncFactory<T>(CancellationToken cancellationToken = default);

    private readonly ICacheStore _store;
    /// <summary>
    /// Keys that hash to the same stripe also wait on each other.
    /// </summary>
    private readonly KeyedSemaphore _locks = new();

    internal CachingService(ICacheStore store)
    {
        _store = store;
    }

    /// <summary>Convenience for code that wants a plain memory-backed cache.</summary>
    public CachingService(IMemoryCache cache) : this(new MemoryCacheStore(cache))
    {
    }

    public void Empty() => _store.Clear();

    public void EmptyByKey(string key) => _store.Remove(key);

    public void EmptyByTag(string tag) => _store.RemoveByTag(tag);

    public void EmptyByPredicate(Func<string, bool> predicate) => _store.RemoveByPredicate(predicate);

    public bool TryGet<T>(string key, out T? value) => _store.TryGet(key, out value);

    public Task<T> GetOrCreateAsync<T>(
        string key,
        AsyncFactory<T> factory,
        CacheEntryOptions options,
        Func<T, bool>? cachingPredicate = null,
        CancellationToken cancellationToken = default)
        => GetOrCreateCoreAsync(key, factory, options, cachingPredicate, cancellationToken);

    public Task<T> GetResultFromCache<T>(
        string key,
        AsyncFactory<T> fallback,
        Func<T, bool>? cachingPredicate = null,
        int? recordLimit = null,
        TimeSpan? cacheDuration = null,
        TimeSpan? slidingExpirationDuration = null,
        CancellationToken cancellationToken = default)
    {
        // Unlike default options, this path caches empty collections, so an empty result stays
        // cached until it expires.
        var options = new CacheEntryOptions
        {
            AbsoluteExpiration = cacheDuration,
            SlidingExpiration = slidingExpirationDuration,
            Size = recordLimit,
            CacheEmptyCollections = true
        };

        return GetOrCreateCoreAsync(key, fallback, options, cachingPredicate, cancellationToken);
    }

    public Task<TEntity?> GetByIdAsync<TEntity, TId>(
        TId id,
        Func<TId, CancellationToken, Task<TEntity?>> loader,
        CacheEntryOptions? options = null,
        CancellationToken cancellationToken = default)
        where TEntity : class
    {
        var key = EntityCacheKeys<TEntity>.ById(id!);
        // Tags the entry with the entity type and its id; e.g. for a type named Ns.Message and id
        // 42, the tags are "Ns.Message" and "Ns.Message:42", and either one evicts it.
        var resolved = BuildEntityOptions<TEntity>(options, id!);

        return GetOrCreateAsync(
            key,
            cancel => loader(id, cancel),
            resolved,
            cancellationToken: cancellationToken);
    }

    public async Task<IReadOnlyList<TEntity>> GetByIdsAsync<TEntity, TId>(
        IReadOnlyCollection<TId> ids,
        Func<IReadOnlyCollection<TId>, CancellationToken, Task<IReadOnlyList<TEntity>>> batchLoader,
        Func<TEntity, TId> idSelector,
        CacheEntryOptions? options = null,
        CancellationToken cancellationToken = default)
        where TEntity : class
    {
        if (ids.Count == 0)
        {
            return Array.Empty<TEntity>();
        }

        var resolved = new Dictionary<TId, TEntity>();
        var misses = new List<TId>();

        // Duplicate ids are looked up and loaded once. The result loop walks the original ids, so
        // a duplicate appears once per occurrence.
        foreach (var id in ids.Distinct())
        {
            // A cached null counts as a miss and is loaded again.
            if (TryGet<TEntity>(EntityCacheKeys<TEntity>.ById(id!), out var cached) && cached is not null)
            {
                resolved[id] = cached;
            }
            else
            {
                misses.Add(id);
            }
        }

        if (misses.Count > 0)
        {
            // Ids the loader does not return are left out of the result, so the list can be
            // shorter than ids.
            var fetched = await batchLoader(misses, cancellationToken);

            if (fetched is not null)
            {
                foreach (var entity in fetched)
                {
                    var id = idSelector(entity);
                    resolved[id] = entity;

                    var key = EntityCacheKeys<TEntity>.ById(id!);
                    var entryOptions = BuildEntityOptions<TEntity>(options, id!);
                    // Going through GetOrCreateAsync applies the lock and the caching rules. If
                    // another caller cached this key first, that entry stays and this entity is
                    // not written.
                    await GetOrCreateAsync(key, _ => Task.FromResult(entity), entryOptions, cancellationToken: cancellationToken);
                }
            }
        }

        // Result order follows the input ids, not the loader's order.
        var result = new List<TEntity>(ids.Count);
        foreach (var id in ids)
        {
            if (resolved.TryGetValue(id, out var entity))
            {
                result.Add(entity);
            }
        }

        return result;
    }

    private static CacheEntryOptions BuildEntityOptions<TEntity>(CacheEntryOptions? options, object id)
    {
        var resolved = options ?? new CacheEntryOptions();
        return resolved.WithTags(EntityCacheKeys<TEntity>.EntityTag, EntityCacheKeys<TEntity>.IdTag(id));
    }

    private async Task<T> GetOrCreateCoreAsync<T>(
        string key,
        AsyncFactory<T> factory,
        CacheEntryOptions options,
        Func<T, bool>? cachingPredicate,
        CancellationToken cancellationToken)
    {
        // Lock-free fast path; the second check inside the lock picks up a value stored by the
        // caller that held the lock while this one waited.
        if (_store.TryGet(key, out T? existing))
        {
            return existing!;
        }

        using (await _locks.LockAsync(key, cancellationToken))
        {
            if (_store.TryGet(key, out existing))
            {
                return existing!;
            }

            // The factory runs while the stripe is held. If it throws, the using releases the lock
            // and nothing is cached.
            var result = await factory(cancellationToken);

            if (ShouldCache(result, options, cachingPredicate))
            {
                _store.Set(key, result, options);
            }

            return result;
        }
    }

    private static bool ShouldCache<T>(T result, CacheEntryOptions options, Func<T, bool>? cachingPredicate)
    {
        if (result is null)
        {
            return false;
        }

        if (cachingPredicate is not null && !cachingPredicate(result))
        {
            return false;
        }

        // E.g. an empty List<T> is returned to the caller but stored only when
        // CacheEmptyCollections is set.
        return options.CacheEmptyCollections || !IsEmptyCollection(result);
    }

    private static bool IsEmptyCollection(object result)
    {
        // Strings are never treated as empty collections, so an empty string is still cached.
        if (result is string)
        {
            return false;
        }

        if (result is ICollection collection)
        {
            return collection.Count == 0;
        }

        // Types such as HashSet<T> implement only the generic collection interfaces, so their Count
        // is read through those; results that are not enumerable skip the lookup.
        return result is IEnumerable && result.GetType().GetInterfaces().Any(i =>
            i.IsGenericType
            && (i.GetGenericTypeDefinition() == typeof(ICollection<>) || i.GetGenericTypeDefinition() == typeof(IReadOnlyCollection<>))
            && i.GetProperty("Count")!.GetValue(result) is 0);
    }
}
