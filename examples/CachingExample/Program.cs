// The host's part: register caching through the builder, then read one key twice, invalidate its
// tag and read it again.
using Microsoft.Extensions.DependencyInjection;
using ProductiveInbox.Core.Caching;
using ProductiveInbox.Core.Modularity;

// Registration goes through the builder as a host would do it, and the cache is then read from the
// built provider.
var services = new ServiceCollection();
new ProductiveInboxBuilder(services).AddCaching(options => options.AddProfile("Inbox", absoluteExpiration: TimeSpan.FromMinutes(2)));
using var provider = services.BuildServiceProvider();

var cache = provider.GetRequiredService<ICachingService>();
// "inbox" finds the profile added as "Inbox" because profile names match in any case. The "inbox"
// tag lets EmptyByTag drop the entry later.
var options = provider.GetRequiredService<ICacheProfileStore>().Resolve("inbox").WithTags("inbox");
var loads = 0;

// The counter shows on the console when a read missed the cache.
Task<string> LoadAsync(CancellationToken cancellationToken)
{
    loads++;
    Console.WriteLine($"  factory ran (load #{loads})");
    return Task.FromResult($"inbox summary v{loads}");
}

Console.WriteLine($"first read:  {await cache.GetOrCreateAsync("inbox:summary", LoadAsync, options)}");
// A hit: the factory does not run and loads stays 1.
Console.WriteLine($"second read: {await cache.GetOrCreateAsync("inbox:summary", LoadAsync, options)} (from cache)");
cache.EmptyByTag("inbox");
Console.WriteLine("emptied tag 'inbox'");
// The tag eviction removed the entry, so the factory runs again and returns "inbox summary v2".
Console.WriteLine($"third read:  {await cache.GetOrCreateAsync("inbox:summary", LoadAsync, options)}");
Console.WriteLine($"factory ran {loads} times");
