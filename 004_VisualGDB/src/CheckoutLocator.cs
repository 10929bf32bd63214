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

	/// <summary>
	/// The ESP-IDF environment of the project's toolchain for a checkout: the toolchain's folder
	/// (its shell), the checkout's folder exported as IDF_PATH (ADF_PATH for ESP-ADF) and the
	/// project's folder with '/' separators as the shell takes them, and the sdkconfig file and
	/// build directory that make or idf.py work on.
	/// </summary>
	public EspIdfToolchain CreateEnvironment(PathSegments project, IDFCheckoutDatabase.IDFCheckout checkout, string sdkConfigName, string buildDirName, bool verboseBuild, string extraMakeArgs)
	{
		return new EspIdfToolchain
		{
			InstallPath = EspressifToolchainInfo.FromToolchain(project.Toolchain).ToolchainDir,
			SdkType = checkout?.Type ?? default(IDFCheckoutDatabase.SDKType),
			SdkPathValue = GetIDFPath(project, checkout)?.Replace('\\', '/'),
			ProjectDir = project.ProjectDirectory?.Replace('\\', '/'),
			SdkConfigName = sdkConfigName,
			BuildDirName = buildDirName,
			VerboseBuild = verboseBuild,
			ExtraMakeArgs = extraMakeArgs,
		};
	}
}
