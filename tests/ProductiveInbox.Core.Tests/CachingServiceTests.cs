/*
 * Tests the main caching service. AddCaching puts every service over one IMemoryCache.
 * GetOrCreateAsync runs its factory once, even for concurrent callers, and skips null, refused and
 * empty results. Sizes are counted against SizeLimit. The Empty variants each remove only their
 * matching entries.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using ProductiveInbox.Core.Caching;

namespace ProductiveInbox.Core.Tests;

public class CachingServiceTests
{
    /// <summary>
    /// Default options with no expiry and no tags; it can be shared because WithTags returns a
    /// copy.
    /// </summary>
    private static readonly CacheEntryOptions NoExpiry = new();

    [Fact]
    public async Task AddCaching_registers_every_service_over_one_store()
    {
        using var provider = TestHost.Build();
        var cache = provider.Cache();
        // With no keyspace registered, the default keyspace is NullCacheKeyspace.
        Assert.IsType<NullCacheKeyspace>(provider.GetRequiredService<ICacheKeyspace>());
        Assert.NotNull(provider.GetRequiredService<ICacheProfileStore>());
        using (var scope = provider.CreateScope())
        {
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<IScopedCachingService>());
        }

        await cache.GetOrCreateAsync("k", _ => Task.FromResult("v"), NoExpiry);
        // The value sits under the plain key "k" in the shared IMemoryCache, so the null keyspace
        // adds no prefix.
        Assert.Equal("v", provider.GetRequiredService<IMemoryCache>().Get<string>("k"));

        var user = new User(1);
        await cache.GetResultFromCache(EntityCacheKeys<User>.ById(1), _ => Task.FromResult(user));
        // IEntityCache reads the entry written under ById(1) by the caching service; its loader
        // throws, which proves it was never called.
        Assert.Same(user, await provider.GetRequiredService<IEntityCache>().GetByIdAsync<User, int>(1, (_, _) => throw new InvalidOperationException()));
    }

    [Fact]
    public async Task GetOrCreateAsync_hit_skips_the_factory()
    {
        var cache = TestHost.Build().Cache();
        var runs = 0;
        CachingService.AsyncFactory<string> factory = _ => Task.FromResult($"v{++runs}");

        Assert.Equal("v1", await cache.GetOrCreateAsync("k", factory, NoExpiry));
        Assert.Equal("v1", await cache.GetOrCreateAsync("k", factory, NoExpiry));
        Assert.Equal(1, runs);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("refused")]
    [InlineData("empty")]
    public async Task GetOrCreateAsync_does_not_cache_null_refused_or_empty_results(string kind)
    {
        var cache = TestHost.Build().Cache();
        // Per row: null, an empty list, or a non-empty list that the predicate below refuses.
        var result = kind == "null" ? null : kind == "empty" ? new List<int>() : new List<int> { 1 };

        // The last argument decides whether a result is cached, and returning false refuses it.
        await cache.GetOrCreateAsync("k", _ => Task.FromResult(result), NoExpiry, r => kind != "refused");

        Assert.False(cache.TryGet<List<int>?>("k", out _));
    }

    [Fact]
    public async Task GetOrCreateAsync_caches_empty_collections_when_options_allow()
    {
        var cache = TestHost.Build().Cache();
        await cache.GetOrCreateAsync("k", _ => Task.FromResult(new List<int>()), new CacheEntryOptions { CacheEmptyCollections = true });
        Assert.True(cache.TryGet<List<int>>("k", out _));
    }

    [Fact]
    public async Task GetOrCreateAsync_throwing_factory_caches_nothing_and_runs_again()
    {
        var cache = TestHost.Build().Cache();

        // The factory throws before returning a task; the next call still runs its factory and
        // caches "v".
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            cache.GetOrCreateAsync<string>("k", _ => throw new InvalidOperationException(), NoExpiry));

        Assert.False(cache.TryGet<string>("k", out _));
        Assert.Equal("v", await cache.GetOrCreateAsync("k", _ => Task.FromResult("v"), NoExpiry));
    }

    [Fact]
    public async Task GetOrCreateAsync_concurrent_callers_of_one_key_run_the_factory_once()
    {
        var cache = TestHost.Build().Cache();
        // RunContinuationsAsynchronously keeps SetResult from running the awaiters inline. Both
        // calls start while the gate is still open, so the second must join the first's pending
        // load.
        var gate = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var runs = 0;
        CachingService.AsyncFactory<string> factory = _ => { Interlocked.Increment(ref runs); return gate.Task; };

        var first = cache.GetOrCreateAsync("k", factory, NoExpiry);
        var second = cache.GetOrCreateAsync("k", factory, NoExpiry);
        gate.SetResult("v");

        Assert.Equal(new[] { "v", "v" }, await Task.WhenAll(first, second));
        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task GetResultFromCache_caches_empty_collections_and_a_hit_skips_the_fallback()
    {
        var cache = TestHost.Build().Cache();
        var runs = 0;
        CachingService.AsyncFactory<List<int>> fallback = _ => { runs++; return Task.FromResult(new List<int>()); };

        // Unlike GetOrCreateAsync with default options, GetResultFromCache caches the empty list,
        // so the second call is a hit.
        await cache.GetResultFromCache("k", fallback, cacheDuration: TimeSpan.FromMinutes(5));
        await cache.GetResultFromCache("k", fallback, cacheDuration: TimeSpan.FromMinutes(5));

        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task TryGet_is_true_on_a_hit_and_false_on_a_miss_or_another_type()
    {
        var cache = TestHost.Build().Cache();
        await cache.GetOrCreateAsync("k", _ => Task.FromResult("v"), NoExpiry);

        Assert.True(cache.TryGet<string>("k", out var value));
        Assert.Equal("v", value);
        Assert.False(cache.TryGet<string>("missing", out _));
        // The entry under "k" is a string, so asking for it as an int misses.
        Assert.False(cache.TryGet<int>("k", out _));
    }

    [Theory]
    [InlineData("all", "")]
    [InlineData("key", "b,c")]
    [InlineData("tag", "c")]
    [InlineData("predicate", "a,c")]
    public async Task Empty_variants_remove_exactly_the_matching_entries(string how, string left)
    {
        var cache = TestHost.Build().Cache();
        await cache.GetOrCreateAsync("a", _ => Task.FromResult(1), NoExpiry.WithTags("t"));
        await cache.GetOrCreateAsync("b", _ => Task.FromResult(2), NoExpiry.WithTags("t"));
        await cache.GetOrCreateAsync("c", _ => Task.FromResult(3), NoExpiry.WithTags("other"));

        switch (how)
        {
            case "all": cache.Empty(); break;
            case "key": cache.EmptyByKey("a"); break;
            case "tag": cache.EmptyByTag("t"); break;
            case "predicate": cache.EmptyByPredicate(k => k == "b"); break;
        }

        var remaining = new[] { "a", "b", "c" }.Where(k => cache.TryGet<int>(k, out _));
        Assert.Equal(left, string.Join(",", remaining));
    }

    [Fact]
    public async Task SizeLimit_refuses_entries_past_the_limit_counting_recordLimit_as_size()
    {
        var cache = TestHost.Build(o => o.SizeLimit = 3).Cache();

        // "a" takes size 2 and "b" takes recordLimit 1 as its size, for a total of 3, which meets
        // SizeLimit 3.
        await cache.GetOrCreateAsync("a", _ => Task.FromResult(1), new CacheEntryOptions { Size = 2 });
        await cache.GetResultFromCache("b", _ => Task.FromResult(2), recordLimit: 1);
        Assert.True(cache.TryGet<int>("a", out _) && cache.TryGet<int>("b", out _));

        // Refused past the limit; the compaction this starts runs in the background.
        await cache.GetResultFromCache("c", _ => Task.FromResult(3), recordLimit: 1);
        Assert.False(cache.TryGet<int>("c", out _));
    }

    [Fact]
    public async Task Plain_memory_cache_constructor_gives_the_same_service()
    {
        // A plain MemoryCache passed to the constructor still supports tags and eviction by tag.
        using var memory = new MemoryCache(new MemoryCacheOptions());
        ICachingService cache = new CachingService(memory);

        await cache.GetOrCreateAsync("k", _ => Task.FromResult("v"), NoExpiry.WithTags("t"));
        Assert.Equal("v", memory.Get<string>("k"));

        cache.EmptyByTag("t");
        Assert.False(cache.TryGet<string>("k", out _));
    }
}
