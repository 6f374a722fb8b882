namespace ProductiveInbox.Core.Caching
{
    using Microsoft.Extensions.Caching.Memory;
    using System.Collections.Concurrent;

    // Internal IMemoryCache implementation of ICacheStore. IMemoryCache has no bulk operations,
    // so removing by tag, key set, or predicate has to be done by hand.
    internal sealed class MemoryCacheStore : ICacheStore
    {
        private readonly IMemoryCache _cache;
        /// <summary>
        /// Used as a concurrent set of live keys, and the byte value is ignored. Predicate and
        /// clear removals enumerate it because IMemoryCache cannot list its keys.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _keys = new();
        private readonly ConcurrentDictionary<string, string[]> _keyTags = new();
        /// <summary>
        /// HashSet is not thread-safe, so each set is guarded by locking on itself.
        /// </summary>
        private readonly ConcurrentDictionary<string, HashSet<string>> _tagIndex = new();
        private readonly PostEvictionDelegate _postEvictionDelegate;

        public MemoryCacheStore(IMemoryCache cache)
        {
            _cache = cache;
            // Built once so every Set reuses one delegate instead of converting OnEviction again.
            _postEvictionDelegate = OnEviction;
        }

        public bool TryGet<T>(string key, out T value)
        {
            if (_cache.TryGetValue(key, out object raw) && raw is T typed)
            {
                value = typed;
                return true;
            }

            value = default;
            return false;
        }

        public void Set<T>(string key, T value, CacheEntryOptions options)
        {
            // AbsoluteExpiration is a span from now. For example, 5 minutes stored at 12:00 UTC
            // expires at 12:05.
            MemoryCacheEntryOptions entryOptions = new()
            {
                AbsoluteExpiration = options.AbsoluteExpiration.HasValue ? DateTimeOffset.UtcNow + options.AbsoluteExpiration.Value : null,
                SlidingExpiration = options.SlidingExpiration,
                Size = options.Size,
                Priority = MapPriority(options.Priority)
            };

            entryOptions.PostEvictionCallbacks.Add(new PostEvictionCallbackRegistration
            {
                EvictionCallback = _postEvictionDelegate
            });

            _cache.Set(key, value, entryOptions);
            // Tracked after storing. Overwriting a key raises a Replaced eviction, which is
            // ignored, so tracking survives. The lock is shared with the eviction callback.
            lock (_keys)
            {
                Track(key, options.Tags);
            }
        }

        public void Remove(string key)
        {
            // The eviction callback also untracks, but Remove does not wait for it. Untrack is
            // idempotent, so both running is harmless.
            _cache.Remove(key);
            Untrack(key);
        }

        public void RemoveByTag(string tag)
        {
            if (!_tagIndex.TryGetValue(tag, out HashSet<string> keys))
            {
                return;
            }

            string[] snapshot;
            // Copied under the lock because Remove edits this same set during the loop.
            lock (keys)
            {
                snapshot = keys.ToArray();
            }

            foreach (string key in snapshot)
            {
                Remove(key);
            }
        }

        public void RemoveByPredicate(Func<string, bool> predicate)
        {
            string[] snapshot = _keys.Keys.Where(predicate).ToArray();

            foreach (string key in snapshot)
            {
                Remove(key);
            }
        }

        public void Clear()
        {
            string[] snapshot = _keys.Keys.ToArray();

            foreach (string key in snapshot)
            {
                Remove(key);
            }
        }

        private void Track(string key, IReadOnlyCollection<string> tags)
        {
            // A key set again drops its old tags first, so removing by an old tag leaves the new entry.
            Untrack(key);

            // Every key is tracked, tagged or not, so predicate and clear removals can find it.
            _keys[key] = 0;

            if (tags.Count == 0)
            {
                return;
            }

            // Blank tags and duplicates are dropped: ["a", "a", ""] indexes only "a".
            string[] normalizedTags = tags
                .Where(t => !string.IsNullOrEmpty(t))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            _keyTags[key] = normalizedTags;

            foreach (string tag in normalizedTags)
            {
                HashSet<string> set = _tagIndex.GetOrAdd(tag, _ => new HashSet<string>(StringComparer.Ordinal));

                lock (set)
                {
                    set.Add(key);
                }
            }
        }

        private void Untrack(string key)
        {
            _keys.TryRemove(key, out _);

            if (!_keyTags.TryRemove(key, out string[] tags))
            {
                return;
            }

            foreach (string tag in tags)
            {
                if (_tagIndex.TryGetValue(tag, out HashSet<string> set))
                {
                    lock (set)
                    {
                        set.Remove(key);
                    }
                }
            }
        }

        // Post-eviction callback fires for every reason (expiration, capacity, manual Remove).
        // A replaced entry is still live under the same key, so its tracking is kept.
        private void OnEviction(object key, object value, EvictionReason reason, object state)
        {
            if (reason == EvictionReason.Replaced)
            {
                return;
            }

            // Only string keys are tracked, so any other key is ignored. The callback runs later on
            // the thread pool, so a key that was set again meanwhile is live and keeps its tracking.
            // Set tracks under the same lock, so it cannot land between the check and the Untrack.
            if (key is string stringKey && !string.IsNullOrEmpty(stringKey))
            {
                lock (_keys)
                {
                    if (!_cache.TryGetValue(stringKey, out _))
                    {
                        Untrack(stringKey);
                    }
                }
            }
        }

        private static CacheItemPriority MapPriority(CachePriority priority)
        {
            return priority switch
            {
                CachePriority.Low => CacheItemPriority.Low,
                CachePriority.High => CacheItemPriority.High,
                CachePriority.NeverRemove => CacheItemPriority.NeverRemove,
                _ => CacheItemPriority.Normal
            };
        }
    }
}
