/*
 * Looks up named cache profiles from the configured options and turns them into entry options. It
 * falls back to the configured default profile, and to options with no expiry when that default is
 * also missing.
 */
namespace ProductiveInbox.Core.Caching;

internal sealed class CacheProfileStore : ICacheProfileStore
{
    private readonly IReadOnlyDictionary<string, CacheProfile> _profiles;
    private readonly string _defaultProfile;

    public CacheProfileStore(CachingServiceOptions options)
    {
        _profiles = options.Profiles;
        _defaultProfile = options.DefaultProfile;
    }

    public bool TryGet(string? name, out CacheProfile profile)
    {
        if (!string.IsNullOrEmpty(name) && _profiles.TryGetValue(name, out var found))
        {
            profile = found;
            return true;
        }

        profile = null!;
        return false;
    }

    public CacheEntryOptions Resolve(string? name)
    {
        if (!string.IsNullOrEmpty(name) && TryGet(name, out var profile))
        {
            return profile.ToOptions();
        }

        // An empty or unregistered name also takes this path and gets the default profile's
        // settings.
        return TryGet(_defaultProfile, out var fallback) ? fallback.ToOptions() : new CacheEntryOptions();
    }
}
