/*
 * Base class for toolchains built on the managed toolchain engine. Construction goes straight to
 * the base class. It also offers a lookup that scans each immediate subfolder of the OpenOCD
 * subdirectory, found under the base directory, for an OpenOCD executable.
 */
using System.Collections.Generic;
using System.IO;
using VendorSDKManager.Backend.PicoSDK;
using VisualGDB.Backend.NewToolchainEngine;

public abstract class ManagedToolchainBase : ToolchainBase
{
	public const string DynamicPicoSdkKey = "dynamic:picosdk";
	#region Methods

	public abstract ManagedToolchain GetManagedToolchain();

	protected ManagedToolchainBase(IExtractionHost sdkInstance,
						  BaseDirectorySetting family,
						  IValueHolder<PicoSDKRulesBase> preloadedData)
						 : base(sdkInstance, family, preloadedData)
	{
	}

	public void FindOpenOcdPaths(List<string> rv)
	{
		string oocdDir = Path.Combine(BaseDirectory, rulesProvider.Value.OpenOCDSubdirectory);
		if (!Directory.Exists(oocdDir)) return;

		foreach (var dir in Directory.GetDirectories(oocdDir))
		{
			var name = Path.Combine(dir, "openocd.exe");
			var inner = Path.Combine(dir, "openocd");
			// When a folder holds both files, the one named plain "openocd" wins over
			// "openocd.exe". A folder with neither adds nothing.
			if (File.Exists(inner))
				rv.Add(inner);
			else if (File.Exists(name))
				rv.Add(name);
		}
	}

	#endregion
}
