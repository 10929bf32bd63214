using VisualGDB.WPF.Embedded;

/// <summary>
/// The ESP-IDF project subsystem (ESPIDFProjectSubsystem creates it for a project): finds where
/// the ESP-IDF (or ESP-ADF) checkout that a project names stands for the project's toolchain, and
/// the project's device on it.
/// </summary>
partial class CheckoutLocator : EmbeddedProjectBase2
{
	/// <summary>
	/// The BSP ID that the device of an ESP-IDF project carries (the project subsystem's name).
	/// </summary>
	public const string BSPID = "com.visualgdb.project.external.esp-idf";

	public CheckoutLocator(ProjectContext4 context, ContextFlags buildContext)
		: base(context)
	{
	}

	/// <summary>
	/// The device that the project's ESP-IDF settings name (its device ID, else its IDF target),
	/// on the checkout's folder with the project's toolchain. Null for a project whose CMake
	/// settings carry no ESP-IDF extension.
	/// </summary>
	public override BSPEngine.LoadedBSP.ConfiguredMCU LoadConfiguredMcu(PathSegments project, object settings)
	{
		var es = (project.Configuration.Build as VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings)?.ProjectModeSettings?.ESPIDFExtension;
		if (es == null)
			return null;

		var mcu = new BSPEngine.MCU { ID = es.DeviceID ?? es.IDFTarget, MCUDefinitionFile = GetMcuDefinitionPath(project) };
		return BspConfigurator.CreateConfiguredMcu(mcu, project.Toolchain?.ToolchainBinding, new BSPEngine.PropertyDictionary(), GetIDFPath(project, es.IDFCheckout), null, BSPID, null);
	}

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
	/// The chip that a device ID names as the checkout's ESP-IDF calls it (IDF_TARGET): the
	/// longest of the checkout's targets (its components/soc/&lt;target&gt; folders) that the
	/// device ID starts with, ignoring case, '-' and '_'; "ESP32-S3-WROOM-1" gives "esp32s3" where
	/// the checkout has it. Null when the checkout has no such target.
	/// </summary>
	public static string GetIDFTargetFromDeviceID(string deviceID, string idfPath)
	{
		if (string.IsNullOrEmpty(deviceID) || idfPath == null)
			return null;
		string socDir = System.IO.Path.Combine(idfPath, "components", "soc");
		if (!System.IO.Directory.Exists(socDir))
			return null;
		string normalizedID = deviceID.ToLowerInvariant().Replace("-", "").Replace("_", "");
		string result = null;
		foreach (string dir in System.IO.Directory.GetDirectories(socDir))
		{
			string target = System.IO.Path.GetFileName(dir).ToLowerInvariant();
			if (target.StartsWith("esp") && normalizedID.StartsWith(target) && (result == null || target.Length > result.Length))
				result = target;
		}
		return result;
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

	/// <summary>
	/// The project instance of an ESP-IDF configuration is the McuCommandHandler, which applies
	/// the edits of the device configuration that the build subsystems hand it.
	/// </summary>
	public override ITemplateProvider CreateProjectInstance(PathSegments project, object settings)
	{
		return new McuCommandHandler(this, LoadConfiguredMcu(project, settings), project);
	}
}
