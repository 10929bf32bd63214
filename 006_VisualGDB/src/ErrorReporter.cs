using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Dravidor.GUI.Portable.Dialogs;

/// <summary>
/// Shows errors that reach the package's outer handlers to the user. A cancelled operation is
/// not an error and is not shown.
/// </summary>
public static class ErrorReporter
{
	public static void ReportException(Exception ex)
	{
		if (ex == null || ex is OperationCanceledException)
			return;

		Trace.TraceError(ex.ToString());
		MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
	}

	/// <summary>
	/// The format's {0} takes the exception's message ("Failed to register X: {0}").
	/// </summary>
	public static void ReportException(string format, Exception ex)
	{
		if (ex == null || ex is OperationCanceledException)
			return;

		Trace.TraceError(ex.ToString());
		ShowError(string.Format(format, ex.Message));
	}

	/// <summary>
	/// An exception that an IDE component survives (016 CodeMapController reports its failures here
	/// with nonFatal set): shown like any other.
	/// </summary>
	public static void ReportError(Exception ex, bool nonFatal) => ReportException(ex);

	static readonly List<Exception> _PendingReports = new List<Exception>();

	/// <summary>
	/// Whether errors wait to be shown (QueueReport) until the operation that met them is over.
	/// </summary>
	public static bool HasPendingReports
	{
		get { lock (_PendingReports) return _PendingReports.Count > 0; }
	}

	/// <summary>
	/// Keeps an error of work that must not stop for a message box (a wizard creating a project)
	/// until ShowPendingReports shows it.
	/// </summary>
	public static void QueueReport(Exception ex)
	{
		if (ex == null || ex is OperationCanceledException)
			return;
		Trace.TraceError(ex.ToString());
		lock (_PendingReports)
			_PendingReports.Add(ex);
	}

	/// <summary>
	/// Shows the queued errors in one message, one line each, and forgets them.
	/// </summary>
	public static void ShowPendingReports()
	{
		Exception[] reports;
		lock (_PendingReports)
		{
			reports = _PendingReports.ToArray();
			_PendingReports.Clear();
		}
		if (reports.Length == 0)
			return;
		ShowError(string.Join("\r\n", Array.ConvertAll(reports, ex => ex.Message)));
	}

	public static void ShowError(string message)
	{
		MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
	}

	public static void ShowMessage(string message)
	{
		MessageBox.Show(message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
	}

	/// <summary>
	/// Shows the message while <paramref name="showAgain"/> is set; the user can turn it off for
	/// the next times (the caller saves the setting that holds it).
	/// </summary>
	public static void ShowMessage(string message, ref bool showAgain)
	{
		if (!showAgain)
			return;
		if (MessageBox.Show(message + "\r\n\r\nShow this message next time?", "Information", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
			showAgain = false;
	}

	/// <summary>
	/// True means Yes.
	/// </summary>
	public static bool AskYesNo(string question)
	{
		return MessageBox.Show(question, "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
	}

	/// <summary>
	/// Asks with the given caption, buttons and icon; true means OK or Yes.
	/// </summary>
	public static bool Confirm(string question, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
	{
		DialogResult result = MessageBox.Show(question, caption, buttons, icon);
		return result == DialogResult.OK || result == DialogResult.Yes;
	}

	public static CommonDialogResult AskYesNoCancel(string question)
	{
		switch (MessageBox.Show(question, "Question", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
		{
			case DialogResult.Yes:
				return CommonDialogResult.Yes;
			case DialogResult.No:
				return CommonDialogResult.No;
			default:
				return CommonDialogResult.Cancel;
		}
	}

	/// <summary>
	/// Reports a failure that can be tried again; true means Retry.
	/// </summary>
	public static bool AskRetry(string message)
	{
		return MessageBox.Show(message, "Error", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry;
	}
}
