/*
 * Checks that switching ICacheKeyspace.Current confines reads, writes and evictions to the current
 * keyspace. Evictions by tag, by predicate and of all entries in t2 leave the t1 entries intact.
 */
using Microsoft.Extensions.DependencyInjection;
using ProductiveInbox.Core.Caching;

namespace ProductiveInbox.Core.Tests;

public class KeyspaceTests
{
    private sealed class TenantKeyspace : ICacheKeyspace
    {
        public string Current { get; set; } = "t1";
    }

    [Fact]
    public async Task Reads_writes_and_evictions_stay_inside_the_current_keyspace()
    {
        var tenant = new TenantKeyspace();
        // It is registered before AddCaching, and the test relies on the cache using it instead of
        // the default keyspace.
        var cache = TestHost.Build(before: s => s.AddSingleton<ICacheKeyspace>(tenant)).Cache();
        var tagged = new CacheEntryOptions().WithTags("t");

        await cache.GetOrCreateAsync("a", _ => Task.FromResult("one"), tagged);
        await cache.GetOrCreateAsync("b", _ => Task.FromResult("one"), new CacheEntryOptions());
        tenant.Current = "t2";
        Assert.False(cache.TryGet<string>("a", out _));
        // "a" misses in t2, so the factory runs and stores "two".
        Assert.Equal("two", await cache.GetOrCreateAsync("a", _ => Task.FromResult("two"), tagged));

        cache.EmptyByTag("t");
        Assert.False(cache.TryGet<string>("a", out _));
        await cache.GetOrCreateAsync("c", _ => Task.FromResult("two"), new CacheEntryOptions());
        cache.EmptyByPredicate(k => k == "b");
        // Clears only t2, so "c" is gone but t1 is untouched.
        cache.Empty();
        Assert.False(cache.TryGet<string>("c", out _));

        tenant.Current = "t1";
        // Back in t1, the "one" stored before the switch is still there.
        Assert.True(cache.TryGet<string>("a", out var value));
        Assert.Equal("one", value);
        Assert.True(cache.TryGet<string>("b", out _));
        // Here the predicate acts on t1, so "b" is removed.
        cache.EmptyByPredicate(k => k == "b");
        Assert.False(cache.TryGet<string>("b", out _));
    }
}
