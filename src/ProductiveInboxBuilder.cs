using Microsoft.Extensions.DependencyInjection;

namespace ProductiveInbox.Core.Modularity;

/// <summary>
/// The host's entry point: modules added here register their services into the host's collection.
/// </summary>
public sealed class ProductiveInboxBuilder
{
    private readonly IServiceCollection _services;

    public ProductiveInboxBuilder(IServiceCollection services)
    {
        _services = services;
    }

    public ProductiveInboxBuilder AddModule(IProductiveInboxModule module)
    {
        module.ConfigureServices(new ModuleConfigurationContext(_services));
        return this;
    }
}
