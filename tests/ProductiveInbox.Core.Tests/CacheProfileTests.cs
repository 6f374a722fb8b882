/*
 * Tests the profile store and expiry by profile. Profile names match in any case, and a "long"
 * profile of one hour exists without being added. An unknown name falls back to the configured
 * default profile, and then to no expiration. The last test checks that entries lapse on time and
 * that tag tracking outlives an eviction and reload.
 */
using Microsoft.Extensions.DependencyInjection;
using ProductiveInbox.Core.Caching;

namespace ProductiveInbox.Core.Tests;

public class CacheProfileTests
{
    [Fact]
    public void Profiles_are_found_case_insensitively()
    {
        using var provider = TestHost.Build(o => o.AddProfile("Inbox", TimeSpan.FromSeconds(7), priority: CachePriority.High));
        var profiles = provider.GetRequiredService<ICacheProfileStore>();

        Assert.True(profiles.TryGet("inbox", out var profile));
        Assert.Equal(TimeSpan.FromSeconds(7), profile.AbsoluteExpiration);
        Assert.Equal(CachePriority.High, profiles.Resolve("INBOX").Priority);
        // "long" was never added here, yet it resolves to one hour.
        Assert.Equal(TimeSpan.FromHours(1), profiles.Resolve("long").AbsoluteExpiration);
        Assert.False(profiles.TryGet("missing", out _));
    }

    /// <summary>
    /// Traced: with a null default, "missing" falls back to the one-minute Default, so 60 s; with
    /// "Long" as default, an empty name gives 3600 s; with a default that names no profile, there
    /// is no absolute expiration.
    /// </summary>
    [Theory]
    [InlineData(null, "missing", 60.0)]
    [InlineData("Long", "", 3600.0)]
    [InlineData("nothing", "missing", null)]
    public void Unknown_names_fall_back_to_the_default_profile_then_to_no_expiry(string? defaultProfile, string name, double? seconds)
    {
        using var provider = TestHost.Build(o =>
        {
            o.AddProfile(CacheProfiles.Default, TimeSpan.FromMinutes(1));
            o.DefaultProfile = defaultProfile ?? o.DefaultProfile;
        });

        var options = provider.GetRequiredService<ICacheProfileStore>().Resolve(name);

        Assert.Equal(seconds, options.AbsoluteExpiration?.TotalSeconds);
    }

    [Fact]
    public async Task Entries_expire_by_their_profile_and_duration_and_stay_tracked_after_a_reload()
    {
        using var provider = TestHost.Build(o => o.AddProfile("Blink", TimeSpan.FromSeconds(1)));
        var cache = provider.Cache();
        var profiles = provider.GetRequiredService<ICacheProfileStore>();

        // "profiled", "absolute" and "sliding" all live one second; "kept" uses the one-hour Long
        // profile.
        await cache.GetOrCreateAsync("profiled", _ => Task.FromResult(1), profiles.Resolve("blink"));
        await cache.GetResultFromCache("absolute", _ => Task.FromResult(2), cacheDuration: TimeSpan.FromSeconds(1));
        await cache.GetResultFromCache("sliding", _ => Task.FromResult(3), slidingExpirationDuration: TimeSpan.FromSeconds(1));
        await cache.GetOrCreateAsync("kept", _ => Task.FromResult(4), profiles.Resolve(CacheProfiles.Long));
        // Emptied and loaded again: the first entry's late eviction callback must not untrack the second.
        await cache.GetOrCreateAsync("reloaded", _ => Task.FromResult(5), profiles.Resolve(CacheProfiles.Long).WithTags("t"));
        cache.EmptyByTag("t");
        await cache.GetOrCreateAsync("reloaded", _ => Task.FromResult(6), profiles.Resolve(CacheProfiles.Long).WithTags("t"));
        // Three seconds pass the one-second lifetimes, and "sliding" is not read in between, so
        // nothing renews it.
        await Task.Delay(TimeSpan.FromSeconds(3));

        Assert.Equal(new[] { "kept", "reloaded" }, new[] { "profiled", "absolute", "sliding", "kept", "reloaded" }.Where(k => cache.TryGet<int>(k, out _)));
        // This second tag eviction only works if "reloaded" was still tracked under "t" after the
        // first entry's eviction.
        cache.EmptyByTag("t");
        Assert.False(cache.TryGet<int>("reloaded", out _));
    }
}
