public static partial class AppHost
{
	public static readonly FrameworkCatalog FrameworkCatalog = new FrameworkCatalog();
}
