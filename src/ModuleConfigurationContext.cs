using Microsoft.Extensions.DependencyInjection;

namespace ProductiveInbox.Core.Modularity;

/// <summary>
/// What a module sees while it configures: the host's service collection to register into.
/// </summary>
public sealed class ModuleConfigurationContext
{
    public ModuleConfigurationContext(IServiceCollection services)
    {
        Services = services;
    }

    public IServiceCollection Services { get; }
}
