/*
 * Eviction priorities; MemoryCacheStore maps any unlisted value to Normal.
 */
namespace ProductiveInbox.Core.Caching
{
    public enum CachePriority
    {
        Low,
        Normal,
        High,
        NeverRemove
    }
}
