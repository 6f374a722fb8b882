namespace ProductiveInbox.Core.Caching
{
    // Unified entry point for in-memory caching. Supports single items, collections, and
    // entity-by-ID resolution.
    public interface ICachingService
    {
        // Clears every entry.
        void Empty();

        // Clears the entry with the exact key.
        void EmptyByKey(string key);

        // Clears every entry associated with the given tag.
        void EmptyByTag(string tag);

        // Clears every entry whose key satisfies the predicate.
        void EmptyByPredicate(Func<string, bool> predicate);

        // Direct lookup; returns false when no value is cached.
        bool TryGet<T>(string key, out T value);

        // Ergonomic entry point for general values and collections.
        Task<T> GetOrCreateAsync<T>(
            string key,
            CachingService.AsyncFactory<T> factory,
            CacheEntryOptions options,
            Func<T, bool> cachingPredicate = null,
            CancellationToken cancellationToken = default);

        // Cache decorator. The supplied fallback only runs on a miss.
        Task<T> GetResultFromCache<T>(
            string key,
            CachingService.AsyncFactory<T> fallback,
            Func<T, bool> cachingPredicate = null,
            int? recordLimit = null,
            TimeSpan? cacheDuration = null,
            TimeSpan? slidingExpirationDuration = null,
            CancellationToken cancellationToken = default);

        // Single-entity lookup. loader runs on a cache miss.
        Task<TEntity> GetByIdAsync<TEntity, TId>(
            TId id,
            Func<TId, CancellationToken, Task<TEntity>> loader,
            CacheEntryOptions options = null,
            CancellationToken cancellationToken = default)
            where TEntity : class;

        // Batch lookup. Serves hits from cache and calls batchLoader for the missing subset.
        Task<IReadOnlyList<TEntity>> GetByIdsAsync<TEntity, TId>(
            IReadOnlyCollection<TId> ids,
            Func<IReadOnlyCollection<TId>, CancellationToken, Task<IReadOnlyList<TEntity>>> batchLoader,
            Func<TEntity, TId> idSelector,
            CacheEntryOptions options = null,
            CancellationToken cancellationToken = default)
            where TEntity : class;
    }
}
