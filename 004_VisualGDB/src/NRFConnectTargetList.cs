using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.GUI.Portable.Embedded.Models;

/// <summary>
/// The boards of an nRF Connect SDK as the new project wizard's toolchain and platform page lists
/// them (the same boards NRFConnectPlatformSource offers an existing project), with the ARM
/// toolchains they can be built with. The list follows the SDK version chosen on the page
/// (LoadBoards).
/// </summary>
internal class NRFConnectTargetList : ObservableBase, ITargetListSource
{
	const string ToolchainDocumentationUrl = "https://developer.nordicsemi.com/nRF_Connect_SDK/doc/latest/nrf/installation.html";

	readonly string m_BoardRoot;
	readonly string m_PreferredBoard;
	StatusReport m_Status;
	SelectableTarget[] m_Targets = new SelectableTarget[0];

	/// <summary>
	/// Boards under boardRoot (a project's own board root) are listed beside the SDK's; the
	/// preferred board is put first. Any of them may be null; an SDK directory loads its boards at
	/// once.
	/// </summary>
	public NRFConnectTargetList(string sdkDirectory, string boardRoot, string preferredBoard)
	{
		m_BoardRoot = boardRoot;
		m_PreferredBoard = preferredBoard;
		if (sdkDirectory != null)
			LoadBoards(sdkDirectory);
	}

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

	public string PlatformListHint => "Select the board to build the project for:";

	public string WindowTitle => "New NRFConnect Project";

	public string ToolchainPrompt => "Select the ARM toolchain to build the project with:";

	public string MissingToolchainHint => "No ARM toolchain was found. Install the GNU ARM toolchain or the toolchain of the nRF Connect SDK and rescan the toolchains.";

	/// <summary>
	/// The boards of the SDK at sdkDirectory (null: none is installed, and the status says so);
	/// a failure to read them is shown as the list's status.
	/// </summary>
	public void LoadBoards(string sdkDirectory)
	{
		if (sdkDirectory == null || !Directory.Exists(sdkDirectory))
		{
			Targets = new SelectableTarget[0];
			Status = new StatusReport(MeldeTia.StatusReportType.Warning, "The selected NRFConnect SDK is not installed.");
			return;
		}

		try
		{
			var boards = new NRFConnectPlatformSource(sdkDirectory, null, m_BoardRoot).LoadPlatforms();
			Targets = boards
				.OrderBy(b => b.ID == m_PreferredBoard ? 0 : 1)
				.Select(b => (SelectableTarget)new BoardTarget(b.ID, b.Name, b.Location))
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
		Process.Start(ToolchainDocumentationUrl);
	}

	/// <summary>
	/// One board of the SDK or of the board root: its name as the project's configurations keep
	/// it and the directory it is defined in.
	/// </summary>
	public class BoardTarget : SelectableTarget
	{
		readonly string m_ID;
		readonly string m_Directory;

		public string Description { get; }

		public BoardTarget(string id, string description, string directory)
		{
			m_ID = id;
			Description = description;
			m_Directory = directory;
		}

		public override string BoardName => m_ID;

		public string GetBoardDirectory() => m_Directory;

		public override string ToString() => Description == null ? m_ID : m_ID + " (" + Description + ")";
	}
}
