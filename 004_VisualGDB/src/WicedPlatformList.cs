using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.GUI.Portable.Embedded.Models;

/// <summary>
/// The WICED platforms as the new project wizard's toolchain and platform page lists them: the
/// folders under the platforms folder of the SDK chosen on the page (LoadPlatforms).
/// </summary>
internal class WicedPlatformList : ObservableBase, ITargetListSource
{
	const string DocumentationUrl = "https://docs.example/documentation/wiced";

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

	public string PlatformListHint => "Select the WICED platform to build the application for:";

	public string WindowTitle => "New WICED Project";

	public string ToolchainPrompt => "Select the ARM toolchain to build the project with:";

	public string MissingToolchainHint => "No ARM toolchain was found. Install the GNU ARM toolchain and rescan the toolchains.";

	/// <summary>
	/// The platforms of the SDK in sdkDirectory (null: no SDK is selected, and the status says so).
	/// </summary>
	public void LoadPlatforms(string sdkDirectory)
	{
		string platformsDir = sdkDirectory == null ? null : Path.Combine(sdkDirectory, "platforms");
		if (platformsDir == null || !Directory.Exists(platformsDir))
		{
			Targets = new SelectableTarget[0];
			Status = new StatusReport(MeldeTia.StatusReportType.Warning, sdkDirectory == null ? "No WICED SDK is selected." : "The selected WICED SDK has no platforms folder.");
			return;
		}

		try
		{
			Targets = Directory.GetDirectories(platformsDir).Select(Path.GetFileName)
				.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
				.Select(n => (SelectableTarget)new WicedPlatform(n))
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

	public class WicedPlatform : SelectableTarget
	{
		readonly string m_Name;

		public WicedPlatform(string name)
		{
			m_Name = name;
		}

		public override string BoardName => m_Name;
	}
}
