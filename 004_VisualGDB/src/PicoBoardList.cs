using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.GUI.Portable.Embedded.Models;

/// <summary>
/// The boards of a Pico SDK as the new project wizard's toolchain and platform page lists them:
/// one per board header of the SDK (src/boards/include/boards/*.h, the names PICO_BOARD takes),
/// and for an RP2350 board also its RISC-V variant. The list follows the SDK chosen on the page
/// (LoadBoards).
/// </summary>
internal class PicoBoardList : ObservableBase, ITargetListSource
{
	const string DocumentationUrl = "https://www.raspberrypi.com/documentation/microcontrollers/c_sdk.html";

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

	public string PlatformListHint => "Select the board to build the project for:";

	public string WindowTitle => "New Raspberry Pi Pico Project";

	public string ToolchainPrompt => "Select the toolchain to build the project with:";

	public string MissingToolchainHint => "No ARM or RISC-V toolchain was found. Install the Pico SDK toolchain and rescan the toolchains.";

	/// <summary>
	/// The boards of the SDK at sdkDirectory (null: no SDK is selected, and the status says so);
	/// "pico" comes first, the others by name.
	/// </summary>
	public void LoadBoards(string sdkDirectory)
	{
		string boardDir = sdkDirectory == null ? null : Path.Combine(sdkDirectory, "src", "boards", "include", "boards");
		if (boardDir == null || !Directory.Exists(boardDir))
		{
			Targets = new SelectableTarget[0];
			Status = new StatusReport(MeldeTia.StatusReportType.Warning, sdkDirectory == null ? "No Pico SDK is selected." : "The selected Pico SDK has no board definitions.");
			return;
		}

		try
		{
			var targets = new List<SelectableTarget>();
			foreach (var board in Directory.GetFiles(boardDir, "*.h").Select(Path.GetFileNameWithoutExtension).OrderBy(b => b == "pico" ? 0 : 1).ThenBy(b => b, StringComparer.OrdinalIgnoreCase))
			{
				targets.Add(new BoardTarget(board, null));
				// The RP2350 boards can also run their RISC-V cores.
				if (board.StartsWith("pico2", StringComparison.OrdinalIgnoreCase))
					targets.Add(new BoardTarget(board, ToolchainBase.RiscVBoardId));
			}
			Targets = targets.ToArray();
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
		return new ToolchainSelectionController(new ToolchainFilter(ToolchainType.Embedded, "arm-none-eabi;riscv32-unknown-elf", null), ToolchainSelectionDefaults.Default);
	}

	public void OpenToolchainDocumentation()
	{
		Process.Start(DocumentationUrl);
	}

	/// <summary>
	/// One board with the platform it is built for (null: the board's default).
	/// </summary>
	public class BoardTarget : SelectableTarget
	{
		readonly string m_Board;

		public string Platform { get; }

		public BoardTarget(string board, string platform)
		{
			m_Board = board;
			Platform = platform;
		}

		public override string BoardName => m_Board;

		public override string ToString() => Platform == null ? m_Board : m_Board + " (RISC-V)";
	}
}
