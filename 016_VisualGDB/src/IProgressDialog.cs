using System;

/// <summary>
/// The IDE's wait dialog as DebugIntegration.StartWaitDialog hands it out: shows the progress of
/// a long operation until disposed.
/// </summary>
public interface IProgressDialog : IDisposable
{
	/// <summary>
	/// Progress goes from 0 to 1; NaN or a negative value shows it as unknown.
	/// </summary>
	void ReportProgress(string message, string progressText, double progress);
}
