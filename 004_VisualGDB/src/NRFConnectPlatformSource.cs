using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF;

/// <summary>
/// The boards an nRF Connect project can be configured for: the Zephyr boards of the SDK and
/// those under the project's own board root (boards\&lt;arch&gt;\&lt;board&gt;, where
/// NRFConnectCMakeProject.CopyBoardDirectory puts a copied board), each defined by its
/// &lt;board&gt;_defconfig file. The boards the project already has configurations for are
/// checked.
/// </summary>
internal class NRFConnectPlatformSource : IEmbeddedPlatformSource
{
	const string DefconfigSuffix = "_defconfig";

	readonly string m_SdkDirectory;
	readonly string[] m_SelectedBoards;
	readonly string m_BoardRoot;

	public NRFConnectPlatformSource(string sdkDirectory, string[] selectedBoards, string boardRoot)
	{
		m_SdkDirectory = sdkDirectory;
		m_SelectedBoards = selectedBoards ?? new string[0];
		m_BoardRoot = boardRoot;
	}

	public string WindowTitle => "NRFConnect boards";

	/// <summary>
	/// The SDK's boards that the rules' platform whitelist lets through, then the custom ones; a
	/// custom board replaces an SDK board of the same name (the build takes it from BOARD_ROOT).
	/// A selected board found in neither stays listed, checked, so that unchecking it removes its
	/// configuration.
	/// </summary>
	public EmbeddedPlatformsWindow.PlatformItem[] LoadPlatforms()
	{
		var rules = AppHost.FrameworkCatalog.NrfTools.Rules.Value;
		var selected = new HashSet<string>(m_SelectedBoards);
		var boards = new Dictionary<string, EmbeddedPlatformsWindow.PlatformItem>();

		foreach (var board in FindBoards(Path.Combine(m_SdkDirectory, rules.BoardsDirectory ?? @"zephyr\boards")))
			if (rules.PlatformWhitelist == null || rules.PlatformWhitelist.IsMatch(board.Key))
				boards[board.Key] = new EmbeddedPlatformsWindow.PlatformItem(board.Key, ReadBoardName(board.Value, board.Key), board.Value, selected.Contains(board.Key));

		if (m_BoardRoot != null)
			foreach (var board in FindBoards(Path.Combine(m_BoardRoot, rules.CustomBoardsDirectory ?? "boards")))
				boards[board.Key] = new EmbeddedPlatformsWindow.PlatformItem(board.Key, ReadBoardName(board.Value, board.Key), board.Value, selected.Contains(board.Key));

		foreach (var missing in m_SelectedBoards.Where(b => !boards.ContainsKey(b)))
			boards[missing] = new EmbeddedPlatformsWindow.PlatformItem(missing, null, "(not found)", true);

		return boards.Values.OrderBy(b => b.ID, StringComparer.InvariantCultureIgnoreCase).ToArray();
	}

	/// <summary>
	/// Board names by their directories: a board directory (one level under an architecture
	/// directory) may define several boards, one _defconfig file each.
	/// </summary>
	internal static IEnumerable<KeyValuePair<string, string>> FindBoards(string boardsDirectory)
	{
		if (!Directory.Exists(boardsDirectory))
			yield break;

		foreach (var archDir in Directory.GetDirectories(boardsDirectory))
			foreach (var boardDir in Directory.GetDirectories(archDir))
				foreach (var defconfig in Directory.GetFiles(boardDir, "*" + DefconfigSuffix))
				{
					string fileName = Path.GetFileName(defconfig);
					yield return new KeyValuePair<string, string>(fileName.Substring(0, fileName.Length - DefconfigSuffix.Length), boardDir);
				}
	}

	/// <summary>
	/// The "name:" entry of the board's &lt;board&gt;.yaml; null when there is none.
	/// </summary>
	internal static string ReadBoardName(string boardDirectory, string board)
	{
		string yaml = Path.Combine(boardDirectory, board + ".yaml");
		if (!File.Exists(yaml))
			return null;

		foreach (var line in File.ReadAllLines(yaml))
			if (line.StartsWith("name:"))
				return line.Substring(5).Trim();
		return null;
	}
}
