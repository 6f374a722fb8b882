/*
 * Turns query parameters into key fragments. Null becomes "null" and strings pass through
 * unchanged. Any other sequence is reduced to an SHA-1 hex digest of its elements in order. An
 * object with a public readable Id property is replaced by that Id. Remaining values are formatted
 * with the invariant culture, so keys do not vary with the thread's culture.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ProductiveInbox.Core.Caching;

/// <summary>
/// Normalizes query parameters into stable cache-key fragments: scalars are formatted invariantly,
/// sequences are hashed in order, and entities reduce to their Id.
/// </summary>
public static class CacheKeyNormalizer
{
    public static string ToKeyPart(object? parameter)
    {
        switch (parameter)
        {
            case null:
                return "null";
            case string text:
                return text;
            // Hashing keeps a long sequence down to a fixed-length fragment.
            case IEnumerable values when parameter is not string:
                return CreateHash(values);
        }

        if (TryGetEntityId(parameter) is { } id)
        {
            parameter = id;
        }

        return ToInvariantString(parameter);
    }

    public static string CreateHash(IEnumerable values)
    {
        var builder = new StringBuilder();
        foreach (var value in values)
        {
            // Each element is followed by '|', so ["a","b"] hashes "a|b|" while ["ab"] hashes
            // "ab|"; element order changes the digest.
            var normalized = value == null ? "null" : TryGetEntityId(value) ?? value;
            builder.Append(ToInvariantString(normalized)).Append('|');
        }

        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    private static object? TryGetEntityId(object value)
    {
        var type = value.GetType();
        // Returning null here means the value is used as it is, not replaced by an Id.
        if (type.IsPrimitive || value is string || value is Guid || value is decimal)
        {
            return null;
        }

        return type.GetProperty("Id", BindingFlags.Instance | BindingFlags.Public) is { CanRead: true } id
            ? id.GetValue(value)
            : null;
    }

    private static string ToInvariantString(object? value)
    {
        return value is IFormattable formattable
            ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : value?.ToString() ?? "null";
    }
}
