using System;
using System.Diagnostics;
using System.Linq;
using BSPEngine;
using VisualGDB.GUI.Portable.Embedded.Models;

/// <summary>
/// The mbed targets as the new project wizard's toolchain and platform page lists them: the
/// public targets of the mbed OS checkout and those of the program's custom_targets.json
/// (MbedPlatformList). The list follows the checkout chosen on the page (LoadTargets).
/// </summary>
internal class MbedTargetList : ObservableBase, ITargetListSource
{
	const string DocumentationUrl = "https://os.mbed.com/docs/mbed-os/latest/build-tools/index.html";

	StatusReport m_Status;
	SelectableTarget[] m_Targets = new SelectableTarget[0];

	public StatusReport Status
	{
		get => m_Status;
		private set { m_Status = value; OnPropertyChanged(); }
	}

	public SelectableTarget[] Targets
	{
		get => m_Targets;
		private set { m_Targets = value; OnPropertyChanged(); }
	}

	public string PlatformListHint => "Select the mbed target to build the project for:";

	public string WindowTitle => "New mbed Project";

	public string ToolchainPrompt => "Select the ARM toolchain to build the project with:";

	public string MissingToolchainHint => "No ARM toolchain was found. Install the GNU ARM toolchain and rescan the toolchains.";

	/// <summary>
	/// The targets of the mbed OS checkout (sharedCheckout, or the mbed-os folder of
	/// programDirectory when it is null); a checkout that cannot be read is shown as the list's
	/// status.
	/// </summary>
	public void LoadTargets(string programDirectory, string sharedCheckout)
	{
		if (programDirectory == null && sharedCheckout == null)
		{
			Targets = new SelectableTarget[0];
			Status = new StatusReport(MeldeTia.StatusReportType.Warning, "No mbed OS checkout is selected.");
			return;
		}

		try
		{
			Targets = new MbedPlatformList(programDirectory ?? sharedCheckout, sharedCheckout, null).LoadPlatforms()
				.Select(p => (SelectableTarget)new MbedTarget(p.ID, p.Name))
				.ToArray();
			Status = null;
		}
		catch (Exception ex)
		{
			Targets = new SelectableTarget[0];
			Status = new StatusReport(ex);
		}
	}

	public ToolchainSelectionController CreateToolchainController()
	{
		return new ToolchainSelectionController(new ToolchainFilter(ToolchainType.Embedded, "arm-none-eabi;arm-eabi", null), ToolchainSelectionDefaults.Default);
	}

	public void OpenToolchainDocumentation()
	{
		Process.Start(DocumentationUrl);
	}

	/// <summary>
	/// One target with the name of its device.
	/// </summary>
	public class MbedTarget : SelectableTarget
	{
		readonly string m_ID;

		public string DeviceName { get; }

		public MbedTarget(string id, string deviceName)
		{
			m_ID = id;
			DeviceName = deviceName;
		}

		public override string BoardName => m_ID;

		public override string ToString() => DeviceName == null ? m_ID : m_ID + " (" + DeviceName + ")";
	}
}
