namespace ProductiveInbox.Core.Caching
{
    // Cache profiles bind a profile name to dynamic cache options.
    public interface ICacheProfileStore
    {
        // Attempts to locate a named profile.
        bool TryGet(string name, out CacheProfile profile);

        // Resolves a named profile into concrete CacheEntryOptions.
        CacheEntryOptions Resolve(string name);
    }
}
