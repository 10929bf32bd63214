using System;

/// <summary>
/// A scope on an IDE output pane (DebugIntegration.BeginPaneScope): the pane is shown while the
/// scope lasts, and the lines of the operation that holds it are written to it. Disposing it ends
/// the scope.
/// </summary>
public interface PaneScope : IDisposable
{
	void WriteLine(string text);
}
