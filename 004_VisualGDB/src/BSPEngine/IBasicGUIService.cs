using System.Windows.Forms;

namespace BSPEngine
{
	/// <summary>
	/// The message boxes and the diagnostics console that a project importer or other plug-in
	/// reaches through its host.
	/// </summary>
	public interface IBasicGUIService
	{
		DialogResult AbortRetryIgnore(string message);

		bool Prompt(string message, MessageBoxIcon icon = MessageBoxIcon.Question);

		void Report(string message, MessageBoxIcon icon = MessageBoxIcon.Information);

		void LogToDiagnosticsConsole(string message);

		bool PromptPortable(string message, SimplifiedMessageBoxIcon icon = SimplifiedMessageBoxIcon.Question);

		void ReportPortable(string message, SimplifiedMessageBoxIcon icon = SimplifiedMessageBoxIcon.Information);
	}
}
