/*
 * Finds or creates the virtual Python environment that an ESP-IDF checkout's tools run in.
 * ProvideVirtualPythonEnvironment is the entry point. Toolchains that manage Python environments
 * take the IDF5 path, which names a shared environment folder after the ESP-IDF and Python
 * versions and runs the checkout's idf_tools.py to fill it. Other toolchains keep the environment
 * in a python-env folder inside the checkout and check it against its requirements.txt. Both paths
 * prompt, proceed or throw according to installIfMissing before building anything.
 */
using BSPEngine;
using System;
using System.Diagnostics;
using System.IO;
using MeldeTia.Tools;
using System.Linq;

namespace VisualGDB.WPF.Embedded
{
	public static class IDFCheckoutManager
	{
		public const string PythonEnvSubdirectory = "python-env";

		/// <summary>
		/// Logs the error and returns null instead of throwing when the SDK manager cannot read the
		/// version. The IDF5 path then returns no environment.
		/// </summary>
		static string TryDetectIDFVersion(string idfPath, bool stripPatchLevel)
		{
			try
			{
				var result = AppHost.FrameworkCatalog.SdkManager.DetectVersion(idfPath);
				if (stripPatchLevel)
					result = EspIdfLocations.NormalizeVersion(result);
				return result;
			}
			catch(Exception ex)
			{
				Diagnostics2.Log.Error(ex, $"failed to detect ESP-IDF version in {idfPath}");
				return null;
			}
		}


		static PythonEnvironment ProvideVirtualPythonEnvironmentIDF5(EspressifToolchainInfo toolchainInfo, string idfPath,
			MeldeTia.Settings.YesNoAsk installIfMissing, PythonClientSubsystem client, bool alwaysRebuild = false)
		{
			var copy = PythonLocator.Instance.EnsurePython(client);

			// IDF_TOOLS_PATH, when set, replaces the default .espressif folder in the user
			// profile.
			var idfHomeDir = Environment.GetEnvironmentVariable("IDF_TOOLS_PATH") ?? Environment.ExpandEnvironmentVariables("%USERPROFILE%\\.espressif");
			var pyVersion = DetectPythonVersion(copy);
			var idfVersion = TryDetectIDFVersion(idfPath, true);
			Diagnostics2.Log.Info($"Checking ESP-IDF Python environment for Python {pyVersion} and ESP-IDF {idfVersion} in {idfPath}...");
			// The environment folder name needs both versions, so without either one no
			// environment is returned.
			if (pyVersion == null || idfVersion == null)
				return null;
			// Named as the SDK manager's Python environments are (python_env\idf5.1_py3.11_env).
			var pyEnvDir = Path.Combine(idfHomeDir, EspIdfLocations.PythonEnvDirName, "idf" + idfVersion + "_py" + EspIdfLocations.NormalizeVersion(pyVersion) + "_env");

			// Skip mode only attaches to the folder; IsCached below decides whether the install
			// step must run.
			var env = copy.Initialize(pyEnvDir, new DependencyManifest(), PythonEnvironment.InitializeMode.Skip);
			Diagnostics2.Log.Info($"Virtual Python environment in {pyEnvDir}.");

			if (!env.IsCached || alwaysRebuild)
			{
				Diagnostics2.Log.Info("Marker file mismatches");
				// Yes falls through to the install. Ask installs only after the user confirms, and
				// a refusal cancels the whole operation.
				switch (installIfMissing)
				{
					case MeldeTia.Settings.YesNoAsk.Ask:

						if (!Dialogs2.Confirm($"The selected ESP-IDF checkout requires a Python environment in {pyEnvDir}. Would you like to create it automatically?"))
							throw new OperationCanceledException();
						break;
					case MeldeTia.Settings.YesNoAsk.No:
						throw new Exception("Missing Python environment in " + pyEnvDir);
				}

				// Checkouts that nest the IDF in an esp-idf subfolder keep idf_tools.py there; the
				// nested path is used only when the top-level one is absent.
				var idfTools = Path.Combine(idfPath, "tools\\idf_tools.py");
				if (!File.Exists(idfTools))
				{
					var alt = Path.Combine(idfPath, "esp-idf\\tools\\idf_tools.py");
					if (File.Exists(alt))
						idfTools = alt;
				}

				ProgramRunner.InstallPackages(new[] { new ActionStep("Initializing Python Environment", copy.PythonCommand("\"" + idfTools + "\" install-python-env")) }, "Initializing Python Environment", "Failed to initialize virtual Python environment", true, null, null);
				env.SaveCacheAfterInitialization(null);
			}
			else
				Diagnostics2.Log.Info("Marker file matches");

			return env;
		}

		static string DetectPythonVersion(PythonEnvironment regularPythonEnv)
		{
			try
			{
				// The version comes from the interpreter executable's file version info, cut to
				// major.minor, so 3.11.4 gives "3.11". The --version argument is never run.
				var ver = FileVersionInfo.GetVersionInfo(regularPythonEnv.PythonCommand("--version").Command);
				return string.Format("{0}.{1}", ver.ProductMajorPart, ver.ProductMinorPart);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, $"failed to detect Python version in {regularPythonEnv.RootPath}");
				return null;
			}
		}

		

		internal static PythonEnvironment ProvideVirtualPythonEnvironment(EspressifToolchainInfo toolchainInfo, string idfPath, MeldeTia.Settings.YesNoAsk installIfMissing, PythonClientSubsystem client, bool alwaysRebuild = false)
		{
			if (toolchainInfo.ManagesPythonEnvironments)
				return ProvideVirtualPythonEnvironmentIDF5(toolchainInfo, idfPath, installIfMissing, client, alwaysRebuild);

			var checkoutDir = idfPath;
			if (!Directory.Exists(checkoutDir))
				throw new Exception("Missing " + checkoutDir);

			var pyEnvDir = Path.Combine(checkoutDir, PythonEnvSubdirectory);

			var copy = PythonLocator.Instance.EnsurePython(client);
			// Order matters: a requirements.txt under esp-idf wins over one at the checkout root,
			// and IDF_PATH is set to the folder of whichever file is found first.
			var idfToolsFiles = new[] { @"esp-idf\requirements.txt", @"requirements.txt" }.Select(f => Path.Combine(checkoutDir, f)).Where(File.Exists).ToArray();
			if (idfToolsFiles.Length > 0)
				copy.SetEnvironmentVariable(@"IDF_PATH", Path.GetFullPath( Path.GetDirectoryName(idfToolsFiles[0])));
			// The marker is built from the requirements files, so an environment is valid only
			// while they match what it was built from.
			var markerFile = DependencyManifest.CreateFromFiles(idfToolsFiles);

			// alwaysRebuild skips both the check and the prompt and goes straight to
			// initialization.
			if(!alwaysRebuild)
			{
				// Mode None gives null when the environment is absent or its marker differs from
				// the requirements.
				var env = copy.Initialize(pyEnvDir, markerFile, PythonEnvironment.InitializeMode.None);
				if (env != null)
					return env;
				switch (installIfMissing)
				{
					case MeldeTia.Settings.YesNoAsk.Ask:
						if (!Dialogs2.Confirm($"The selected ESP-IDF checkout does not have a virtual Python environment. Would you like to create it automatically?"))
							throw new OperationCanceledException();
						break;
					case MeldeTia.Settings.YesNoAsk.No:
						throw new Exception("Missing Python environment in " + pyEnvDir);
				}
			}


			// Reached after consent, with Yes, or with alwaysRebuild; IfInvalid mode builds the
			// environment when it is absent or stale.
			return copy.Initialize(pyEnvDir, markerFile, PythonEnvironment.InitializeMode.IfInvalid);
		}
	}
}
