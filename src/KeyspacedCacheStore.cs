using System;
using System.Collections.Generic;

namespace ProductiveInbox.Core.Caching;

/// <summary>
/// Decorates another cache store with a resolved keyspace: every key and tag is prefixed with
/// "ns:{current}:" so one tenant never reads - or group-invalidates - another's entries.
/// With no keyspace resolved the prefix is empty and behavior is unchanged.
/// </summary>
internal sealed class KeyspacedCacheStore : ICacheStore
{
    private readonly ICacheStore _inner;
    private readonly ICacheKeyspace _keyspace;

    public KeyspacedCacheStore(ICacheStore inner, ICacheKeyspace keyspace)
    {
        _inner = inner;
        _keyspace = keyspace;
    }

    /// <summary>
    /// The prefix is read at each call, so the same key maps to different entries under different
    /// keyspaces.
    /// </summary>
    public bool TryGet<T>(string key, out T? value) => _inner.TryGet(Qualify(key), out value);

    public void Set<T>(string key, T? value, CacheEntryOptions options)
    {
        var prefix = CurrentPrefix();
        if (prefix is null)
        {
            _inner.Set(key, value, options);
            return;
        }

        // Tags are prefixed too, so RemoveByTag below, which qualifies the tag, matches only this
        // keyspace.
        _inner.Set(prefix + key, value, PrefixTags(options, prefix));
    }

    public void Remove(string key) => _inner.Remove(Qualify(key));

    public void RemoveByTag(string tag) => _inner.RemoveByTag(Qualify(tag));

    public void RemoveByPredicate(Func<string, bool> predicate)
    {
        var prefix = CurrentPrefix();
        if (prefix is null)
        {
            _inner.RemoveByPredicate(predicate);
            return;
        }

        // Match within this keyspace only, and hand the predicate the un-prefixed key it was written against.
        _inner.RemoveByPredicate(key => key.StartsWith(prefix, StringComparison.Ordinal) && predicate(key[prefix.Length..]));
    }

    public void Clear()
    {
        var prefix = CurrentPrefix();
        if (prefix is null)
        {
            _inner.Clear();
            return;
        }

        // Clearing "my" namespace must leave every other tenant's entries intact.
        _inner.RemoveByPredicate(key => key.StartsWith(prefix, StringComparison.Ordinal));
    }

    private string? CurrentPrefix()
    {
        var current = _keyspace.Current;
        // Null or empty keyspaces both mean no prefix; for keyspace "t1" and key "k" the stored
        // key is "ns:t1:k".
        return string.IsNullOrEmpty(current) ? null : "ns:" + current + ":";
    }

    private string Qualify(string value)
    {
        var prefix = CurrentPrefix();
        return prefix is null ? value : prefix + value;
    }

    private static CacheEntryOptions PrefixTags(CacheEntryOptions options, string prefix)
    {
        if (options.Tags.Count == 0)
        {
            return options;
        }

        var tags = new List<string>(options.Tags.Count);
        foreach (var tag in options.Tags)
        {
            // Empty tags stay unprefixed so they never turn into a real "ns:...:" tag.
            tags.Add(string.IsNullOrEmpty(tag) ? tag : prefix + tag);
        }

        return new CacheEntryOptions
        {
            AbsoluteExpiration = options.AbsoluteExpiration,
            SlidingExpiration = options.SlidingExpiration,
            Priority = options.Priority,
            Size = options.Size,
            Tags = tags,
            CacheEmptyCollections = options.CacheEmptyCollections
        };
    }
}
