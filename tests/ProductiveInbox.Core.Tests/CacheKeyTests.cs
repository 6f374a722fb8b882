/*
 * Tests pin down how cache keys, entity keys and entry options are built. CacheKeyFactory joins
 * the parts with colons. CacheKeyNormalizer turns each value into culture-invariant text, or into
 * a hash that depends on element order. EntityCacheKeys builds entity keys and tags, and
 * CacheProfile.ToOptions and WithTags produce entry options that keep every setting.
 */
using System.Globalization;
using ProductiveInbox.Core.Caching;

namespace ProductiveInbox.Core.Tests;

public class CacheKeyTests
{
    /// <summary>
    /// The attributes shape the key: Folder is placed before the sorted properties, Trace is left
    /// out, and Take and Account are sorted by name.
    /// </summary>
    private sealed class Query
    {
        public int Take { get; init; }

        [CacheKeyPrefix]
        public string Folder { get; init; } = "";

        public string Account { get; init; } = "";

        [CacheKeyIgnore]
        public string Trace { get; init; } = "";
    }

    [Fact]
    public void CreateKey_joins_values_sorts_properties_leads_with_prefixes_and_drops_ignored()
    {
        var key = CacheKeyFactory.CreateKey("mail", 7, null, new Query { Take = 5, Folder = "inbox", Account = "a1", Trace = "x" });

        // Traced: "mail", then 7, then null written as "null", then the prefix value "inbox", then
        // Account=a1 ahead of Take=5 because property names are sorted and Trace is dropped.
        Assert.Equal("mail:7:null:inbox:Account=a1:Take=5", key);
        // Only the ignored Trace differs, so the key must be the same.
        Assert.Equal(key, CacheKeyFactory.CreateKey("mail", 7, null, new Query { Take = 5, Folder = "inbox", Account = "a1", Trace = "y" }));
        // B is declared first but A=1 comes first, because properties are sorted by name.
        Assert.Equal("A=1:B=2", CacheKeyFactory.CreateKey(new { B = 2, A = 1 }));
        // An enum becomes its name and the decimal 2m becomes "2".
        Assert.Equal("Monday:2", CacheKeyFactory.CreateKey(DayOfWeek.Monday, 2m));
    }

    [Fact]
    public void Normalizer_formats_invariantly_reduces_entities_to_ids_and_hashes_in_order()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes 1.5 as "1,5", so getting "1.5" back shows the formatting is invariant; the
        // finally block puts the old culture back.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("1.5", CacheKeyNormalizer.ToKeyPart(1.5m));
            Assert.Equal("null", CacheKeyNormalizer.ToKeyPart(null));
            Assert.Equal("text", CacheKeyNormalizer.ToKeyPart("text"));
            // An entity such as User is reduced to its Id, which is also why the hash of users 1
            // and 2 equals the hash of the ints 1 and 2.
            Assert.Equal("4", CacheKeyNormalizer.ToKeyPart(new User(4)));
            Assert.Equal(CacheKeyNormalizer.CreateHash(new[] { 1.5, 2 }), CacheKeyNormalizer.ToKeyPart(new List<double> { 1.5, 2 }));
            Assert.Equal(CacheKeyNormalizer.CreateHash(new[] { 1, 2 }), CacheKeyNormalizer.CreateHash(new[] { new User(1), new User(2) }));
            // The hash depends on order, and ("ab","c") differs from ("a","bc"), so element
            // boundaries count as well as the joined text.
            Assert.NotEqual(CacheKeyNormalizer.CreateHash(new[] { 1, 2 }), CacheKeyNormalizer.CreateHash(new[] { 2, 1 }));
            Assert.NotEqual(CacheKeyNormalizer.CreateHash(new[] { "ab", "c" }), CacheKeyNormalizer.CreateHash(new[] { "a", "bc" }));
            // ById adds an "entity:" prefix to the full type name and id, while IdTag has no
            // prefix.
            Assert.Equal("entity:ProductiveInbox.Core.Tests.User:1.5", EntityCacheKeys<User>.ById(1.5));
            Assert.Equal("ProductiveInbox.Core.Tests.User:4", EntityCacheKeys<User>.IdTag(new User(4)));
            Assert.Equal("entity:ProductiveInbox.Core.Tests.User:all", EntityCacheKeys<User>.All());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void WithTags_copies_every_setting_and_adds_distinct_non_blank_tags()
    {
        var options = new CacheProfile("p", TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(10), CachePriority.High).ToOptions();
        Assert.Equal((TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(10), CachePriority.High), (options.AbsoluteExpiration, options.SlidingExpiration, options.Priority));

        var sized = new CacheEntryOptions { AbsoluteExpiration = TimeSpan.FromMinutes(1), SlidingExpiration = TimeSpan.FromSeconds(10), Priority = CachePriority.Low, Size = 3, CacheEmptyCollections = true, Tags = new[] { "a" } };
        // Empty and null tags are dropped and "b" stays once; "B" is kept apart from "b", so tags
        // compare case-sensitively, and the tag "a" already present is not repeated.
        var tagged = sized.WithTags("a", "b", "", null!, "B", "b");

        Assert.Equal(new[] { "B", "a", "b" }, tagged.Tags.Order(StringComparer.Ordinal));
        Assert.Equal((sized.AbsoluteExpiration, sized.SlidingExpiration, sized.Priority, sized.Size, true), (tagged.AbsoluteExpiration, tagged.SlidingExpiration, tagged.Priority, tagged.Size, tagged.CacheEmptyCollections));
        // WithTags returns a new object and leaves the source's tags alone; with no tags it
        // returns the same instance.
        Assert.Equal(new[] { "a" }, sized.Tags);
        Assert.Same(sized, sized.WithTags());
    }
}
