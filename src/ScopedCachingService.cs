/*
 * Memoises values in a per-instance concurrent dictionary with no expiry. GetOrCreateAsync reads
 * through TryGet and stores only non-null factory results. The remove methods drop one key,
 * predicate matches, or everything.
 */
namespace ProductiveInbox.Core.Caching
{
    using System.Collections.Concurrent;

    // Registered scoped, so one instance lives per DI scope.
    public sealed class ScopedCachingService : IScopedCachingService
    {
        /// <summary>
        /// With the ordinal comparer, keys that differ only in case are separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _entries =
            new(StringComparer.Ordinal);

        public bool TryGet<T>(string key, out T value)
        {
            // A stored value of another type counts as a miss, so reading a key as a different T
            // returns false.
            if (_entries.TryGetValue(key, out object raw) && raw is T typed)
            {
                value = typed;
                return true;
            }

            value = default;
            return false;
        }

        public async Task<T> GetOrCreateAsync<T>(
            string key,
            Func<CancellationToken, Task<T>> factory,
            CancellationToken cancellationToken = default)
        {
            if (TryGet(key, out T cached))
            {
                return cached;
            }

            // Concurrent misses on one key each run the factory, and the last write wins.
            T created = await factory(cancellationToken);

            // Never memoises a null, so a null fallback stays recoverable on a later call.
            if (created is not null)
            {
                _entries[key] = created;
            }

            return created;
        }

        public void Remove(string key)
        {
            _entries.TryRemove(key, out object _);
        }

        public void RemoveByPredicate(Func<string, bool> predicate)
        {
            string[] snapshot = _entries.Keys.Where(predicate).ToArray();

            foreach (string key in snapshot)
            {
                _entries.TryRemove(key, out object _);
            }
        }

        public void Clear()
        {
            _entries.Clear();
        }
    }
}
