public partial class GuiServiceHost
{
    public IVendorToolsProvider VendorTools { get; } = new VendorToolsProvider();
}
