/*
 * Registers the caching services. It runs the caller's options callback once, then registers the
 * memory cache, those options and the profile store. It also registers a cache store that wraps
 * the memory cache in a keyspace decorator. The caching service, scoped caching service and entity
 * cache are registered after these.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ProductiveInbox.Core.Modularity;

namespace ProductiveInbox.Core.Caching;

public sealed class CachingModule : IProductiveInboxModule
{
    private readonly Action<CachingServiceOptions>? _configure;

    public CachingModule(Action<CachingServiceOptions>? configure = null)
    {
        _configure = configure;
    }

    public void ConfigureServices(ModuleConfigurationContext context)
    {
        var options = new CachingServiceOptions();
        _configure?.Invoke(options);

        // When a size limit is set, the memory cache requires every entry to declare a size.
        if (options.SizeLimit.HasValue)
        {
            context.Services.AddMemoryCache(memory => memory.SizeLimit = options.SizeLimit);
        }
        else
        {
            context.Services.AddMemoryCache();
        }

        context.Services.AddSingleton(options);
        context.Services.AddSingleton<ICacheProfileStore>(sp => new CacheProfileStore(sp.GetRequiredService<CachingServiceOptions>()));
        // TryAdd keeps any keyspace registered earlier; NullCacheKeyspace is used only when none
        // exists.
        context.Services.TryAddSingleton<ICacheKeyspace, NullCacheKeyspace>();
        context.Services.AddSingleton<ICacheStore>(sp => new KeyspacedCacheStore(
            new MemoryCacheStore(sp.GetRequiredService<IMemoryCache>()),
            sp.GetRequiredService<ICacheKeyspace>()));
        context.Services.AddSingleton<ICachingService>(sp => new CachingService(sp.GetRequiredService<ICacheStore>()));
        // Scoped, so each dependency-injection scope gets its own instance.
        context.Services.AddScoped<IScopedCachingService, ScopedCachingService>();
        context.Services.AddSingleton<IEntityCache, EntityCache>();
    }
}
