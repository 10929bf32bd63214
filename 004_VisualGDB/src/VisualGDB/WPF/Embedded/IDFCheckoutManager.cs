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

		static string TryDetectIDFVersion(string idfPath, bool stripPatchLevel)
		{
			try
			{
				var result = AppHost.RegistryInstance.CheckoutLocator.GetReleaseVersion(idfPath);
				// Patch stripping lets environment paths be shared across patch releases of one
				// minor version.
				if (stripPatchLevel)
					result = IdfVersionUtils.StripPatchLevelFromSemverVersion(result);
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
			var copy = PythonEnvironmentFactories.DefaultPythonEnvironmentFactory.CloneForBulkInstaller(client);

			string pyEnvDir = null;
			// An environment path supplied by the client context overrides the derived one.
			if (client is PythonClientSubsystem.PythonClientContext actualContext && actualContext.IDFPythonEnv != null)
				pyEnvDir = actualContext.IDFPythonEnv;
			else
			{
				var idfHomeDir = Environment.GetEnvironmentVariable("IDF_TOOLS_PATH") ?? Environment.ExpandEnvironmentVariables("%USERPROFILE%\\.espressif");
				var pyVersion = DetectPythonVersion(copy);
				var idfVersion = TryDetectIDFVersion(idfPath, true);
				Diagnostics2.Log.Info($"Checking ESP-IDF Python environment for Python {pyVersion} and ESP-IDF {idfVersion} in {idfPath}...");
				// Without both versions the environment directory cannot be named, so null is
				// returned instead of guessing.
				if (pyVersion == null || idfVersion == null)
					return null;
				// The layout format's "{idf}" and "{python}" placeholders are filled in, e.g.
				// "5.1" and "3.11".
				pyEnvDir = Path.Combine(idfHomeDir, AppHost.RegistryInstance.CheckoutLocator.Layout.Definition.PythonEnvSubdirFormat.Replace("{idf}", idfVersion).Replace("{python}", pyVersion));
			}

			var env = copy.FromWorkingDirectory(pyEnvDir, new RequirementsSet(), PythonEnvironment.EnvironmentMode.NoCheck);
			Diagnostics2.Log.Info($"Virtual Python environment in {pyEnvDir}.");

			// The context's own up-to-date check takes precedence; the marker file is consulted
			// only without a context.
			if (!((client as PythonClientSubsystem.PythonClientContext)?.IsEnvironmentUpToDate() ?? env.MarkerFileMatches) || alwaysRebuild)
			{
				Diagnostics2.Log.Info("Marker file mismatches");
				switch (installIfMissing)
				{
					case MeldeTia.Settings.YesNoAsk.Ask:

						if (!Dialogs2.Confirm($"The selected ESP-IDF checkout requires a Python environment in {pyEnvDir}. Would you like to create it automatically?"))
							throw new OperationCanceledException();
						break;
					case MeldeTia.Settings.YesNoAsk.No:
						throw new Exception("Missing Python environment in " + pyEnvDir);
				}

				var idfTools = Path.Combine(idfPath, "tools\\idf_tools.py");
				if (!File.Exists(idfTools))
				{
					var alt = Path.Combine(idfPath, "esp-idf\\tools\\idf_tools.py");
					if (File.Exists(alt))
						idfTools = alt;
				}

				ProgressRunner.TraceAndVerifyCommand(copy.RunCommandWithOutput(idfTools + " install-python-env", null, null), "Initializing Python Environment", "Failed to initialize virtual Python environment", null);
				// Refreshing the marker only after a verified install keeps a failed install from
				// being reported up to date on the next call.
				env.RefreshMarkerFile(null);
			}
			else
				Diagnostics2.Log.Info("Marker file matches");

			return env;
		}

		static string DetectPythonVersion(PythonEnvironment regularPythonEnv)
		{
			try
			{
				var ver = FileVersionInfo.GetVersionInfo(regularPythonEnv.RunCommandWithOutput("--version", null, null).Command);
				// Reads the interpreter executable's file version, giving "major.minor" such as
				// "3.11".
				return string.Format("{0}.{1}", ver.ProductMajorPart, ver.ProductMinorPart);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, $"failed to detect Python version in {regularPythonEnv.EnvironmentDir}");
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

			var copy = PythonEnvironmentFactories.DefaultPythonEnvironmentFactory.CloneForBulkInstaller(client);
			// Nested "esp-idf" requirements take precedence, and IDF_PATH is set to the folder
			// containing the first one found.
			var idfToolsFiles = new[] { @"esp-idf\requirements.txt", @"requirements.txt" }.Select(f => Path.Combine(checkoutDir, f)).Where(File.Exists).ToArray();
			if (idfToolsFiles.Length > 0)
				copy.SetEnvironmentVariable(@"IDF_PATH", Path.GetFullPath( Path.GetDirectoryName(idfToolsFiles[0])));
			var markerFile = RequirementsSet.Combine(idfToolsFiles);

			if(!alwaysRebuild)
			{
				// MustExist gives null when the environment is absent or its marker differs from
				// the requirements.
				var env = copy.FromWorkingDirectory(pyEnvDir, markerFile, PythonEnvironment.EnvironmentMode.MustExist);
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


			// Rebuild requests skip the prompt entirely.
			return copy.FromWorkingDirectory(pyEnvDir, markerFile, PythonEnvironment.EnvironmentMode.CreateIfMissing);
		}
	}
}
