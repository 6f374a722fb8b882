/*
 * Tests entity caching. Single loads are cached under ById and tagged by both id and type. Batch
 * loads fetch only the misses, in one call, and return results in input order with duplicates
 * kept. The legacy IEntityCache writes into the same cache.
 */
using Microsoft.Extensions.DependencyInjection;
using ProductiveInbox.Core.Caching;

namespace ProductiveInbox.Core.Tests;

public class EntityCachingTests
{
    /// <summary>
    /// Each batch of ids passed to the loader, so a test can check which ids were fetched.
    /// </summary>
    private readonly List<int[]> _batches = new();

    private Task<IReadOnlyList<User>> LoadKnown(IReadOnlyCollection<int> ids, CancellationToken _)
    {
        _batches.Add(ids.ToArray());
        // Ids of 100 or more count as not found, so 404 yields no user.
        return Task.FromResult<IReadOnlyList<User>>(ids.Where(id => id < 100).Select(id => new User(id)).ToList());
    }

    [Fact]
    public async Task GetByIdAsync_caches_by_key_with_type_and_id_tags()
    {
        var cache = TestHost.Build().Cache();
        foreach (var id in new[] { 1, 2, 3 })
        {
            await cache.GetByIdAsync<User, int>(id, (i, _) => Task.FromResult<User?>(new User(i)));
        }

        Assert.True(cache.TryGet<User>(EntityCacheKeys<User>.ById(1), out var cached));
        Assert.Equal(new User(1), cached);
        // A hit: the loader throws if it is called.
        Assert.Equal(new User(1), await cache.GetByIdAsync<User, int>(1, (_, _) => throw new InvalidOperationException()));

        // IdTag(1) removes only user 1, while EntityTag below removes every user.
        cache.EmptyByTag(EntityCacheKeys<User>.IdTag(1));
        Assert.False(cache.TryGet<User>(EntityCacheKeys<User>.ById(1), out _));
        Assert.True(cache.TryGet<User>(EntityCacheKeys<User>.ById(2), out _));

        cache.EmptyByTag(EntityCacheKeys<User>.EntityTag);
        Assert.False(cache.TryGet<User>(EntityCacheKeys<User>.ById(2), out _));
        Assert.False(cache.TryGet<User>(EntityCacheKeys<User>.ById(3), out _));
    }

    [Fact]
    public async Task GetByIdsAsync_loads_only_misses_and_keeps_input_order_and_duplicates()
    {
        var cache = TestHost.Build().Cache();
        await cache.GetByIdAsync<User, int>(2, (i, _) => Task.FromResult<User?>(new User(i)));

        // User 2 is already cached; the input has an unknown id, 404, and a repeated 3.
        var users = await cache.GetByIdsAsync<User, int>(new[] { 3, 2, 404, 1, 3 }, LoadKnown, u => u.Id);

        // 404 is left out, while order and the repeated 3 are kept.
        Assert.Equal(new[] { 3, 2, 1, 3 }, users.Select(u => u.Id));
        // There is a single batch with the misses 3, 404 and 1, each once; 2 was a hit.
        Assert.Equal(new[] { 3, 404, 1 }, Assert.Single(_batches));
        Assert.True(cache.TryGet<User>(EntityCacheKeys<User>.ById(1), out _));
    }

    [Fact]
    public async Task Legacy_entity_cache_forwards_to_the_caching_service()
    {
        using var provider = TestHost.Build();
        var cache = provider.Cache();
        var legacy = provider.GetRequiredService<IEntityCache>();

        Assert.Equal(new[] { 1, 2 }, (await legacy.GetManyByIdAsync<User, int>(new[] { 1, 2 }, LoadKnown, u => u.Id)).Select(u => u.Id));
        Assert.True(cache.TryGet<User>(EntityCacheKeys<User>.ById(2), out _));

        await legacy.GetByIdAsync<User, int>(7, (i, _) => Task.FromResult<User?>(new User(i)));
        // The legacy call tagged user 7 by id, so evicting that tag leaves user 2 alone.
        cache.EmptyByTag(EntityCacheKeys<User>.IdTag(7));
        Assert.False(cache.TryGet<User>(EntityCacheKeys<User>.ById(7), out _));
        Assert.True(cache.TryGet<User>(EntityCacheKeys<User>.ById(2), out _));
    }
}
