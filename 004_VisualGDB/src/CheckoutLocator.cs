using VisualGDB.WPF.Embedded;

/// <summary>
/// Finds where the ESP-IDF (or ESP-ADF) checkout that a project names stands for the project's
/// toolchain.
/// </summary>
partial class CheckoutLocator
{
	/// <summary>
	/// The checkout's folder: under the Espressif checkout root for a toolchain of the Espressif
	/// tools, else under the toolchain's own folder. Null without a toolchain, a checkout or its
	/// subdirectory.
	/// </summary>
	public static string GetIDFPath(PathSegments project, IDFCheckoutDatabase.IDFCheckout checkout)
	{
		if (project?.Toolchain == null || checkout?.Subdirectory == null)
			return null;
		EspressifToolchainInfo info = EspressifToolchainInfo.FromToolchain(project.Toolchain);
		if (info.VisualGDBUserDataDirectory == null)
			return null;
		return info.GetCheckoutDirectory(checkout);
	}
}
