namespace ProductiveInbox.Core.Caching
{
    // The element values ARE the wire values; never reassign them.
    public enum CacheInvalidationOperation
    {
        /// <summary>
        /// Purge is zero, so an unset or default value means Purge.
        /// </summary>
        Purge = 0,
        KeyEquals = 10,
        KeyContainsAny = 20,
        KeyContainsAll = 30,
        TagEquals = 40,
    }
}
