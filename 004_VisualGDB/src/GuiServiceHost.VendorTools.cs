public partial class GuiServiceHost
{
    public IVendorToolsProvider VendorTools => null;
}
