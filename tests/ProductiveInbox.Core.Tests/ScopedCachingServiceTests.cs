/*
 * Tests IScopedCachingService. Each DI scope holds one instance with its own memoised values. A
 * null result is not memoised. Remove, RemoveByPredicate and Clear drop values.
 */
using Microsoft.Extensions.DependencyInjection;
using ProductiveInbox.Core.Caching;

namespace ProductiveInbox.Core.Tests;

public class ScopedCachingServiceTests
{
    [Fact]
    public async Task Each_scope_memoises_its_own_values_and_never_a_null()
    {
        using var provider = TestHost.Build();
        using var first = provider.CreateScope();
        using var second = provider.CreateScope();
        var scoped = first.ServiceProvider.GetRequiredService<IScopedCachingService>();
        var runs = 0;

        await scoped.GetOrCreateAsync("k", _ => Task.FromResult($"v{++runs}"));
        // The second call returns the memoised "v1" without running its factory.
        Assert.Equal("v1", await scoped.GetOrCreateAsync("k", _ => Task.FromResult($"v{++runs}")));
        Assert.Same(scoped, first.ServiceProvider.GetRequiredService<IScopedCachingService>());
        // A second scope has its own instance, which has not seen "k".
        Assert.False(second.ServiceProvider.GetRequiredService<IScopedCachingService>().TryGet<string>("k", out _));

        await scoped.GetOrCreateAsync("none", _ => Task.FromResult<string?>(null));
        // The null from before was not kept, so this factory runs and its value is returned.
        Assert.Equal("late", await scoped.GetOrCreateAsync("none", _ => Task.FromResult<string?>("late")));
    }

    [Fact]
    public async Task Remove_RemoveByPredicate_and_Clear_drop_memoised_values()
    {
        using var provider = TestHost.Build();
        using var scope = provider.CreateScope();
        var scoped = scope.ServiceProvider.GetRequiredService<IScopedCachingService>();
        foreach (var key in new[] { "a", "b1", "b2", "c" })
        {
            await scoped.GetOrCreateAsync(key, _ => Task.FromResult(key));
        }

        scoped.Remove("a");
        // The prefix predicate removes "b1" and "b2", leaving only "c".
        scoped.RemoveByPredicate(k => k.StartsWith("b"));
        Assert.Equal(new[] { "c" }, new[] { "a", "b1", "b2", "c" }.Where(k => scoped.TryGet<string>(k, out _)));

        scoped.Clear();
        Assert.False(scoped.TryGet<string>("c", out _));
    }
}
