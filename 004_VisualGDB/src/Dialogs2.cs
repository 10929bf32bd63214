using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;

/// <summary>
/// Helpers for reporting errors to the user.
/// </summary>
public static class Dialogs2
{
	/// <summary>
	/// The exception that started a chain of wrapped ones (the last InnerException).
	/// </summary>
	public static Exception GetInnermostException(Exception ex)
	{
		while (ex?.InnerException != null)
			ex = ex.InnerException;
		return ex;
	}

	/// <summary>
	/// Type and message of each exception in the chain, outermost first, one per line; with
	/// <paramref name="includeStackTrace"/> each is followed by its stack trace.
	/// </summary>
	public static string GetExceptionText(Exception ex, bool includeStackTrace)
	{
		var sb = new StringBuilder();
		for (var scan = ex; scan != null; scan = scan.InnerException)
		{
			if (sb.Length > 0)
				sb.AppendLine();
			sb.Append(scan.GetType().FullName + ": " + scan.Message);
			if (includeStackTrace && scan.StackTrace != null)
				sb.AppendLine().Append(scan.StackTrace);
		}
		return sb.ToString();
	}

	/// <summary>
	/// Shows the exception to the user; a cancelled operation is not an error and is not shown.
	/// Without a GUI (the command-line program) it goes to the log.
	/// </summary>
	public static void ShowException(Exception ex)
	{
		var service = AppHost.GUIService;
		if (service != null)
			service.ReportException(ex);
		else if (!(ex is OperationCanceledException))
			Diagnostics2.Log.Error(ex, "Operation failed");
	}

	public static void ShowError(Exception ex) => ShowException(ex);

	public static void ShowError(string message) => Show(message, CommonMessageBoxImageType.Error);

	public static void ShowWarning(string message) => Show(message, CommonMessageBoxImageType.Warning);

	public static void ShowMessage(string message) => Show(message, CommonMessageBoxImageType.Info);

	/// <summary>
	/// Asks a yes/no question; true means Yes. Without a GUI nobody can answer, and the answer is No.
	/// </summary>
	public static bool AskYesNo(string question) => Ask(question, CommonMessageBoxImageType.Question);

	/// <summary>
	/// Asks the user to confirm an action that has a warning attached; true means Yes.
	/// </summary>
	public static bool Confirm(string question) => Ask(question, CommonMessageBoxImageType.Warning);

	/// <summary>
	/// Asks a question with Yes, No and Cancel and returns the button chosen. Without a GUI nobody
	/// can choose: the question is logged and the answer is Cancel.
	/// </summary>
	public static CommonDialogResult AskYesNoCancel(string question)
	{
		var service = AppHost.GUIService;
		if (service == null)
		{
			Diagnostics2.Log.Warning(question);
			return CommonDialogResult.Cancel;
		}
		return service.MessageBoxes.Show(new AdvancedMessageBoxRequest(question, CommonMessageBoxButtons.YesNoCancel, CommonMessageBoxImageType.Question), null);
	}

	public static void ShowInfo(string message) => ShowMessage(message);

	/// <summary>
	/// Opens the online documentation on a topic (a wizard page's title) in the browser.
	/// </summary>
	public static void ShowHelp(string topic) => PortableGUIService.OpenURLOrDirectory("https://docs.example/documentation/?topic=" + Uri.EscapeDataString(topic ?? ""));

	/// <summary>
	/// Tells the user that actions wait in the host's queue (AppHost.ActionRunner.HasPendingActions),
	/// so that what they open does not seem to be missing.
	/// </summary>
	public static void ShowPendingActions() => ShowMessage("Some actions are waiting for the IDE to finish loading. They will run once it has.");

	/// <summary>
	/// Shows the message only while <paramref name="showAgain"/> is set; the user can turn it off
	/// ("Do not show this again"), which clears it.
	/// </summary>
	public static void ShowInfo(string message, ref bool showAgain)
	{
		if (!showAgain)
			return;
		var service = AppHost.GUIService;
		if (service == null)
		{
			ShowMessage(message);
			return;
		}
		var doNotShowAgain = new AdvancedMessageBoxCheckBoxContext("Do not show this again", false);
		service.MessageBoxes.Show(new AdvancedMessageBoxRequest(message, CommonMessageBoxButtons.OK, CommonMessageBoxImageType.Info), doNotShowAgain);
		if (doNotShowAgain.IsChecked)
			showAgain = false;
	}

	/// <summary>
	/// Asks a yes/no question with a check box under it (such as "Ignore further errors"), whose
	/// state is stored back into <paramref name="checkBoxValue"/>; true means Yes. Without a GUI
	/// nobody can answer, and the answer is No.
	/// </summary>
	public static bool ConfirmWithCheckBox(string question, string checkBoxText, ref bool checkBoxValue, CommonMessageBoxImageType icon)
	{
		var service = AppHost.GUIService;
		if (service == null)
		{
			Diagnostics2.Log.Warning(question);
			return false;
		}
		var checkBox = new AdvancedMessageBoxCheckBoxContext(checkBoxText, checkBoxValue);
		var result = service.MessageBoxes.Show(new AdvancedMessageBoxRequest(question, CommonMessageBoxButtons.YesNo, icon), checkBox);
		checkBoxValue = checkBox.IsChecked;
		return result == CommonDialogResult.Yes;
	}

	public static void ShowInformation(string format, params object[] args) => ShowMessage(string.Format(format, args));

	/// <summary>
	/// The error with the output of the command that failed below it.
	/// </summary>
	public static void ShowError(string message, IEnumerable<string> log)
	{
		var lines = log?.ToArray();
		ShowError(lines == null || lines.Length == 0 ? message : message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, lines));
	}

	/// <summary>
	/// Runs the action; an exception is shown to the user instead of reaching the caller.
	/// </summary>
	public static void SafeInvoke(Action action, bool ignoreCancellation)
	{
		try
		{
			action();
		}
		catch (Exception ex)
		{
			ReportException(ex, ignoreCancellation);
		}
	}

	/// <summary>
	/// Reports a failed operation to the user; with <paramref name="ignoreCancellation"/>, an
	/// operation that the user canceled somewhere below is not reported either.
	/// </summary>
	public static void ReportException(Exception ex, bool ignoreCancellation = false)
	{
		if (ignoreCancellation && GetInnermostException(ex) is OperationCanceledException)
			return;
		ShowException(ex);
	}

	public static bool AskWarning(string format, params object[] args) => Ask(string.Format(format, args), CommonMessageBoxImageType.Warning);

	public static bool AskYesNoWarning(string question) => Confirm(question);

	public static bool ShowQuestion(string question) => Ask(question, CommonMessageBoxImageType.Question);

	public static void ReportWarning(string message) => ShowWarning(message);

	/// <summary>
	/// Reports a failed operation as a warning with its message; with <paramref name="ignoreCancellation"/>,
	/// an operation that the user canceled is not reported.
	/// </summary>
	public static void ReportWarning(Exception ex, bool ignoreCancellation)
	{
		if (ignoreCancellation && GetInnermostException(ex) is OperationCanceledException)
			return;
		ShowWarning(ex.Message);
	}

	public static bool AskError(string question) => Ask(question, CommonMessageBoxImageType.Error);

	public static void ShowError(string format, params object[] args) => ShowError(string.Format(format, args));

	/// <summary>
	/// Shows the error (its message in place of {0}) with the buttons given and returns the one
	/// chosen. Without a GUI nobody can choose: the error is logged and the answer is Cancel.
	/// </summary>
	public static CommonDialogResult ShowError(string format, Exception ex, CommonMessageBoxButtons buttons)
	{
		string message = string.Format(format, ex.Message);
		var service = AppHost.GUIService;
		if (service == null)
		{
			Diagnostics2.Log.Error(ex, message);
			return CommonDialogResult.Cancel;
		}
		return service.MessageBoxes.Show(new AdvancedMessageBoxRequest(message, buttons, CommonMessageBoxImageType.Error), null);
	}

	/// <summary>
	/// Shows the message with Abort, Retry and Ignore and returns the button chosen. Without a GUI
	/// nobody can choose, the message is logged and the answer is Abort.
	/// </summary>
	public static CommonDialogResult ShowAbortRetryIgnore(string message)
	{
		var service = AppHost.GUIService;
		if (service == null)
		{
			Diagnostics2.Log.Warning(message);
			return CommonDialogResult.Abort;
		}
		return service.MessageBoxes.Show(new AdvancedMessageBoxRequest(message, CommonMessageBoxButtons.AbortRetryIgnore, CommonMessageBoxImageType.Warning), null);
	}

	static void Show(string message, CommonMessageBoxImageType icon)
	{
		var service = AppHost.GUIService;
		if (service != null)
		{
			service.MessageBoxes.Show(message, icon);
			return;
		}
		// Without a GUI (the command-line program) the message goes to the action runner's
		// output as well, so that the user sees it.
		AppHost.ActionRunner?.Log(message);
		if (icon == CommonMessageBoxImageType.Info)
			Diagnostics2.Log.Info(message);
		else
			Diagnostics2.Log.Warning(message);
	}

	static bool Ask(string question, CommonMessageBoxImageType icon)
	{
		var service = AppHost.GUIService;
		if (service == null)
		{
			Diagnostics2.Log.Warning(question);
			return false;
		}
		return service.MessageBoxes.Ask(question, icon);
	}

	/// <summary>
	/// Asks the user to confirm a step (Yes/No). Where nobody can answer (the command-line
	/// program, or no GUI service), the question is logged and taken as confirmed, so that an
	/// unattended run goes on.
	/// </summary>
	public static bool AskForConfirmationOrSwitchToUnattendedMode(string question)
	{
		if (AppHost.ActionRunner?.IsInteractive != true || AppHost.GUIService == null)
		{
			Diagnostics2.Log.Info(question + " - yes (unattended)");
			return true;
		}
		return Ask(question, CommonMessageBoxImageType.Question);
	}
}
