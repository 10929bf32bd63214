public partial class GuiServiceHost
{
    public ExternalConfiguratorRegistry ExternalConfigurators { get; } = new ExternalConfiguratorRegistry();

    public DebuggingDriverLoader DriverLoader { get; } = new DebuggingDriverLoader();
}
