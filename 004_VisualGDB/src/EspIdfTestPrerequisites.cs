using System.IO;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.WPF.Embedded;

/// <summary>
/// The check that an ESP-IDF CMake project opened in its unit-test configuration can run its
/// tests: the Python packages that the ESP-IDF checkout lists for running tests on the device
/// (tools/requirements/requirements.pytest.txt, ESP-IDF 5 and later) are offered for installation
/// into the checkout's Python environment.
/// </summary>
internal static class EspIdfTestPrerequisites
{
	const string TestRequirementsFile = @"tools\requirements\requirements.pytest.txt";

	/// <summary>
	/// suppressFurtherChecks is the user's "do not ask again" answer; a checkout without the list
	/// has nothing to offer and is looked at again on the next model update.
	/// </summary>
	public static void Check(EspIdfCMakeProjectModel project, out bool suppressFurtherChecks)
	{
		suppressFurtherChecks = false;
		string idfPath = project.ProjectInfo?.IdfPath;
		if (idfPath == null)
			return;
		string requirements = Path.Combine(idfPath, TestRequirementsFile);
		if (!File.Exists(requirements))
			return;

		bool doNotAskAgain = false;
		bool install = Dialogs2.ConfirmWithCheckBox("Running the unit tests of ESP-IDF projects requires the Python packages listed in " + requirements + ". Would you like to install them now?",
			"Do not ask again for this project", ref doNotAskAgain, CommonMessageBoxImageType.Question);
		suppressFurtherChecks = doNotAskAgain;
		if (!install)
			return;

		var checkout = (project.ProjectSettings.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.ESPIDFExtension?.IDFCheckout;
		var python = IDFCheckoutManager.ProvideVirtualPythonEnvironment(EspressifToolchainInfo.FromToolchain(project.ModelSubsystem), idfPath, MeldeTia.Settings.YesNoAsk.Ask, new PythonClientSubsystem.IdfCheckoutSource(checkout))
			?? throw new System.Exception("Failed to locate the Python environment of " + idfPath);
		ProgramRunner.InstallPackages(new[] { new ActionStep("Installing " + Path.GetFileName(requirements), python.PipInstallCommand(requirements)) },
			"Installing ESP-IDF test dependencies", "Failed to install the Python packages of ESP-IDF unit tests");
	}
}
