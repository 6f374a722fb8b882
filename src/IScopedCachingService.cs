namespace ProductiveInbox.Core.Caching
{
    // Scoped memoisation for a single DI scope. Deliberately independent of the tenant keyspace:
    // the lifetime is the scope, so no key prefixing.
    public interface IScopedCachingService
    {
        bool TryGet<T>(string key, out T value);

        Task<T> GetOrCreateAsync<T>(
            string key,
            Func<CancellationToken, Task<T>> factory,
            CancellationToken cancellationToken = default);

        void Remove(string key);

        /// <summary>
        /// The predicate sees keys exactly as passed in, with no prefix added.
        /// </summary>
        void RemoveByPredicate(Func<string, bool> predicate);

        void Clear();
    }
}
