using System;
using System.Diagnostics;
using System.Windows.Forms;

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
}
