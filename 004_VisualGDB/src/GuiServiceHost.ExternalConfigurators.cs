public partial class GuiServiceHost
{
    public ExternalConfiguratorRegistry ExternalConfigurators { get; } = new ExternalConfiguratorRegistry();
}
