using ProductiveInbox.Core.Modularity;

namespace ProductiveInbox.Core.Caching;

public static class CachingBuilderExtensions
{
    /// <summary>
    /// Registers IMemoryCache and the ICachingService facade that wraps it.
    /// </summary>
    public static ProductiveInboxBuilder AddCaching(
        this ProductiveInboxBuilder builder,
        Action<CachingServiceOptions>? configure = null)
    {
        // All registration lives in CachingModule; this only wraps it for the builder.
        return builder.AddModule(new CachingModule(configure));
    }
}
