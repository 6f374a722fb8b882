using Microsoft.Extensions.DependencyInjection;
using ProductiveInbox.Core.Caching;
using ProductiveInbox.Core.Modularity;

namespace ProductiveInbox.Core.Tests;

// Joins the library as a host does: a ServiceCollection, the builder, AddCaching, the provider.
internal static class TestHost
{
    public static ServiceProvider Build(Action<CachingServiceOptions>? configure = null, Action<IServiceCollection>? before = null)
    {
        var services = new ServiceCollection();
        before?.Invoke(services);
        new ProductiveInboxBuilder(services).AddCaching(configure);
        return services.BuildServiceProvider();
    }

    public static ICachingService Cache(this ServiceProvider provider) => provider.GetRequiredService<ICachingService>();
}
