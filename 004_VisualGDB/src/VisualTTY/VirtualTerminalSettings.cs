/*
 * Default options for the virtual terminal: shell, interface switches, file extensions to turn
 * into links, and the keystrokes that trigger completion.
 */
namespace VisualTTY
{
	public class AutoCompletionTriggers
	{
		public bool CtrlSpace { get; set; } = true;
		public bool Slash { get; set; } = true;
		public bool Space { get; set; } = true;
		public bool FirstCharacterInWord { get; set; } = true;
		public string HistoryFileName { get; set; } = "~/.bash_history";
	}

	public class VirtualTerminalSettings
	{
		/// <summary>
		/// This has no initializer, so it starts as the enum's zero value.
		/// </summary>
		public VirtualTerminalMode DefaultMode { get; set; }
		public string DefaultShell { get; set; } = "bash";
		public bool InteractiveModeWrapper { get; set; } = true;
		public bool ShowFileExplorer { get; set; } = true;
		public AutoCompletionTriggers CompletionTriggers { get; set; } = new AutoCompletionTriggers();
		/// <summary>
		/// A semicolon-separated list of extensions, each including its leading dot.
		/// </summary>
		public string AutoLinkExtensions { get; set; } = ".c;.cpp;.h;.sh;.txt;.js";
	}
}
