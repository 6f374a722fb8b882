/*
 * Names four built-in profiles and creates them with absolute expirations of one minute, five
 * minutes, one hour and twenty-four hours; the last one has high priority.
 */
namespace ProductiveInbox.Core.Caching;

public static class CacheProfiles
{
    public const string Short = "Short";
    public const string Default = "Default";
    public const string Long = "Long";
    public const string Static = "Static";

    /// <summary>
    /// Each enumeration yields new instances.
    /// </summary>
    public static IEnumerable<CacheProfile> CreateDefaults()
    {
        yield return new CacheProfile(Short, absoluteExpiration: TimeSpan.FromMinutes(1));
        yield return new CacheProfile(Default, absoluteExpiration: TimeSpan.FromMinutes(5));
        yield return new CacheProfile(Long, absoluteExpiration: TimeSpan.FromHours(1));
        yield return new CacheProfile(Static, absoluteExpiration: TimeSpan.FromHours(24), priority: CachePriority.High);
    }
}
