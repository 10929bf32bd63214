using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.GUI.Portable.Embedded.Models;

/// <summary>
/// The chips of an ESP-IDF checkout as the new project wizard's toolchain and platform page lists
/// them: its components/soc/&lt;target&gt; folders, the names IDF_TARGET takes (the same folders
/// that CheckoutLocator.GetIDFTargetFromDeviceID matches). The list follows the checkout chosen
/// on the page (LoadTargets).
/// </summary>
internal class ESPIDFTargetList : ObservableBase, ITargetListSource
{
	const string DocumentationUrl = "https://docs.espressif.com/projects/esp-idf/en/latest/esp32/get-started/index.html";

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

	public string PlatformListHint => "Select the chip to build the project for:";

	public string WindowTitle => "New ESP-IDF Project";

	public string ToolchainPrompt => "Select the ESP32 toolchain to build the project with:";

	public string MissingToolchainHint => "No ESP32 toolchain was found. Install the Espressif toolchain and rescan the toolchains.";

	/// <summary>
	/// The chips of the checkout at idfPath (null: no checkout is selected, and the status says
	/// so); "esp32" comes first, the others by name.
	/// </summary>
	public void LoadTargets(string idfPath)
	{
		string socDir = idfPath == null ? null : Path.Combine(idfPath, "components", "soc");
		if (socDir == null || !Directory.Exists(socDir))
		{
			Targets = new SelectableTarget[0];
			Status = new StatusReport(MeldeTia.StatusReportType.Warning, idfPath == null ? "No ESP-IDF checkout is selected." : "The selected ESP-IDF checkout has no chip definitions.");
			return;
		}

		try
		{
			Targets = Directory.GetDirectories(socDir).Select(Path.GetFileName)
				.Where(n => n.StartsWith("esp", StringComparison.OrdinalIgnoreCase))
				.OrderBy(n => n == "esp32" ? 0 : 1).ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
				.Select(n => (SelectableTarget)new ChipTarget(n))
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
		return new ToolchainSelectionController(EspIdfCMakeProjectModel.Esp32Toolchain, ToolchainSelectionDefaults.Default);
	}

	public void OpenToolchainDocumentation()
	{
		Process.Start(DocumentationUrl);
	}

	public class ChipTarget : SelectableTarget
	{
		readonly string m_Target;

		public ChipTarget(string target)
		{
			m_Target = target;
		}

		public override string BoardName => m_Target;
	}
}
