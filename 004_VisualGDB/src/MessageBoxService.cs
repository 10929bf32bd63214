/*
 * Implements the basic GUI service by routing prompts and reports to WPF dialog helpers, mapping
 * each message box icon to a matching yes/no, warning or error dialog. Prompt and report calls run
 * through AppHost.Invoke, and any answer is returned from it to the caller.
 */
using Dravidor.GUI.WPF;
using System.Windows.Forms;
using System.Xml.Serialization;
using BSPEngine;

class MessageBoxService : IBasicGUIService
{
	/// <summary>
	/// Calls the dialog without AppHost.Invoke and converts its result into a WinForms
	/// DialogResult.
	/// </summary>
	public DialogResult AbortRetryIgnore(string message)
		{ return WinformsAdapter.TranslateDialogResult(Dialogs2.ShowAbortRetryIgnore(message)); }

	/// <summary>
	/// Question, Exclamation and Hand each pick their own dialog; any other icon, such as
	/// Information, falls back to the yes/no question.
	/// </summary>
	public bool Prompt(string message, MessageBoxIcon icon = MessageBoxIcon.Question)
		{ return AppHost.Invoke(() => { if (icon == MessageBoxIcon.Question) return Dialogs2.AskYesNo(message); else if (icon == MessageBoxIcon.Exclamation) return Dialogs2.AskWarning("{0}", message); else if (icon == MessageBoxIcon.Hand) return Dialogs2.AskError(message); else return Dialogs2.AskYesNo(message); }); }

	/// <summary>
	/// A Question icon is shown as plain information, as are all icons other than Exclamation and
	/// Hand.
	/// </summary>
	public void Report(string message, MessageBoxIcon icon = MessageBoxIcon.Information)
		{ AppHost.Invoke(() => { if (icon == MessageBoxIcon.Question) Dialogs2.ShowInformation("{0}", message); else if (icon == MessageBoxIcon.Exclamation) Dialogs2.ShowWarning(message); else if (icon == MessageBoxIcon.Hand) Dialogs2.ShowError("{0}", message); else Dialogs2.ShowInformation("{0}", message); }); }

	public void LogToDiagnosticsConsole(string message)
		{ Diagnostics2.Log.Info(message); }

	public bool PromptPortable(string message, SimplifiedMessageBoxIcon icon = SimplifiedMessageBoxIcon.Question)
		{ return AppHost.Invoke(() => { switch (icon) { case SimplifiedMessageBoxIcon.Question: return Dialogs2.AskYesNo(message); case SimplifiedMessageBoxIcon.Warning: return Dialogs2.AskWarning("{0}", message); case SimplifiedMessageBoxIcon.Error: return Dialogs2.AskError(message); } return Dialogs2.AskYesNo(message); }); }

	public void ReportPortable(string message, SimplifiedMessageBoxIcon icon = SimplifiedMessageBoxIcon.Information)
		{ AppHost.Invoke(() => { switch (icon) { case SimplifiedMessageBoxIcon.Question: Dialogs2.ShowInformation("{0}", message); break; case SimplifiedMessageBoxIcon.Warning: Dialogs2.ShowWarning(message); break; case SimplifiedMessageBoxIcon.Error: Dialogs2.ShowError("{0}", message); break; default: Dialogs2.ShowInformation("{0}", message); break; } }); }
}
