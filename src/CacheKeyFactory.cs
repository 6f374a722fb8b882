/*
 * Builds a colon-joined cache key from a list of values. A null becomes "null" and a scalar value
 * becomes its own text. Any other object is read through its public readable properties, skipping
 * those marked with the ignore attribute. Properties marked with the prefix attribute come first,
 * joined by colons. The rest follow as Name=value pairs sorted by name.
 */
using System.Linq;
using System.Reflection;

namespace ProductiveInbox.Core.Caching;

public static class CacheKeyFactory
{
    public static string CreateKey(params object?[] values)
    {
        var parts = new List<string>();

        foreach (var value in values)
        {
            if (value == null)
            {
                parts.Add("null");
                continue;
            }

            // Primitives, enums, decimals, strings and Guids go in as their own ToString, which
            // follows the current culture for floating-point and decimal values.
            if (value.GetType().IsPrimitive || value is string || value is Guid || value is Enum || value is decimal)
            {
                parts.Add(value.ToString()!);
                continue;
            }

            var properties = value.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead && !p.IsDefined(typeof(CacheKeyIgnoreAttribute), true));

            var prefixProperties = properties.Where(p => p.IsDefined(typeof(CacheKeyPrefixAttribute), true));
            var normalKeyProperties = properties.Except(prefixProperties);

            var keyPrefix = string.Join(
                ":",
                prefixProperties
                    .Select(p => p.GetValue(value)?.ToString() ?? "null"));

            if (!string.IsNullOrEmpty(keyPrefix))
            {
                parts.Add(keyPrefix);
            }

            // Sorting by name keeps the key the same whatever order the properties are declared
            // in; e.g. an object with Take=10 and Skip=0 yields "Skip=0:Take=10".
            foreach (var p in normalKeyProperties.OrderBy(p => p.Name))
            {
                var propertyValue = p.GetValue(value);
                parts.Add($"{p.Name}={propertyValue?.ToString() ?? "null"}");
            }
        }

        // Example: CreateKey("inbox", null, 5) gives "inbox:null:5".
        return string.Join(":", parts);
    }
}

[AttributeUsage(AttributeTargets.Property)]
public class CacheKeyIgnoreAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property)]
public class CacheKeyPrefixAttribute : Attribute
{
}
