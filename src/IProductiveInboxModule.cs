namespace ProductiveInbox.Core.Modularity
{
    // A feature module that registers its services when added to a ProductiveInboxBuilder.
    public interface IProductiveInboxModule
    {
        void ConfigureServices(ModuleConfigurationContext context);
    }
}
