namespace ProductiveInbox.Core.Caching
{
    // Internal storage seam; the caching logic above plain storage lives in CachingService.
    internal interface ICacheStore
    {
        bool TryGet<T>(string key, out T value);

        void Set<T>(string key, T value, CacheEntryOptions options);

        void Remove(string key);

        /// <summary>
        /// Removes only keys tagged through Set. An unknown tag removes nothing.
        /// </summary>
        void RemoveByTag(string tag);

        void RemoveByPredicate(Func<string, bool> predicate);

        void Clear();
    }
}
