namespace ProductiveInbox.Core.Caching
{
    // Request-scoped current keyspace identity. Apps with tenanted caches register an
    // implementation that returns a stable, cache-safe scope while handling a request.
    public interface ICacheKeyspace
    {
        // The active keyspace. Must stay stable for the lifetime of a single request.
        string Current { get; }
    }
}
