/*
 * Implements the entity cache interface by passing each call unchanged to the caching service, so
 * its entries are shared with callers of ICachingService. GetManyByIdAsync maps to GetByIdsAsync.
 */
namespace ProductiveInbox.Core.Caching;

#pragma warning disable CS0618

[Obsolete("Entity caching has moved to ICachingService. Use ICachingService.GetByIdAsync / GetByIdsAsync instead.")]
internal sealed class EntityCache : IEntityCache
{
    private readonly ICachingService _cache;

    public EntityCache(ICachingService cache)
    {
        _cache = cache;
    }

    public Task<TEntity?> GetByIdAsync<TEntity, TId>(
        TId id,
        Func<TId, CancellationToken, Task<TEntity?>> loader,
        CacheEntryOptions? options = null,
        CancellationToken cancellationToken = default)
        where TEntity : class
        => _cache.GetByIdAsync(id, loader, options, cancellationToken);

    public Task<IReadOnlyList<TEntity>> GetManyByIdAsync<TEntity, TId>(
        IReadOnlyCollection<TId> ids,
        Func<IReadOnlyCollection<TId>, CancellationToken, Task<IReadOnlyList<TEntity>>> batchLoader,
        Func<TEntity, TId> idSelector,
        CacheEntryOptions? options = null,
        CancellationToken cancellationToken = default)
        where TEntity : class
        => _cache.GetByIdsAsync(ids, batchLoader, idSelector, options, cancellationToken);
}
