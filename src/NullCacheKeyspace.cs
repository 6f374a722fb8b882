namespace ProductiveInbox.Core.Caching
{
    // Null Object - there is never an active keyspace.
    public sealed class NullCacheKeyspace : ICacheKeyspace
    {
        /// <summary>
        /// Every read returns null, whatever request is in progress.
        /// </summary>
        public string Current => null;
    }
}
