/*
 * Obsolete contract for loading entities by ID through a caller-supplied loader, one at a time or
 * in a batch that uses an ID selector to match results back to IDs. The interface and each of its
 * members carry an Obsolete attribute that names the matching ICachingService method, so every use
 * is flagged.
 */
namespace ProductiveInbox.Core.Caching
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    // Single-entity and batch-by-ID lookups; superseded by ICachingService.
    [Obsolete("Entity caching has moved to ICachingService. Use ICachingService.GetByIdAsync / GetByIdsAsync instead.")]
    public interface IEntityCache
    {
        /// <summary>
        /// Same parameters and constraint as ICachingService.GetByIdAsync, so callers can switch
        /// without other changes.
        /// </summary>
        [Obsolete("Entity caching has moved to ICachingService. Use ICachingService.GetByIdAsync instead.")]
        Task<TEntity> GetByIdAsync<TEntity, TId>(
            TId id,
            Func<TId, CancellationToken, Task<TEntity>> loader,
            CacheEntryOptions options = null,
            CancellationToken cancellationToken = default)
            where TEntity : class;

        /// <summary>
        /// Matches ICachingService.GetByIdsAsync parameter for parameter under a different name.
        /// </summary>
        [Obsolete("Entity caching has moved to ICachingService. Use ICachingService.GetByIdsAsync instead.")]
        Task<IReadOnlyList<TEntity>> GetManyByIdAsync<TEntity, TId>(
            IReadOnlyCollection<TId> ids,
            Func<IReadOnlyCollection<TId>, CancellationToken, Task<IReadOnlyList<TEntity>>> batchLoader,
            Func<TEntity, TId> idSelector,
            CacheEntryOptions options = null,
            CancellationToken cancellationToken = default)
            where TEntity : class;
    }
}
