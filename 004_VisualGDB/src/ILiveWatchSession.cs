using System;
using MeldeTia;
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;

/// <summary>
/// Disposing the session ends watching for all of its pinned variables.
/// </summary>
public interface ILiveWatchSession : IDisposable
{
	ILiveSymbolParser SymbolParser { get; }
	/// <summary>
	/// All pinned variables associated with this handler
	/// </summary>
	IPinnedVariable[] TopLevelVariables { get; }
	/// <summary>
	/// Create a top-level pinned variable representing the specified expression and return the initial analysis result.
	/// </summary>
	IPinnedVariable PinVariable(PinnedVariableExpression expression);
	/// <summary>
	/// Raised when the session status changes; read the details from StatusReporter.
	/// </summary>
	event EventHandler StatusChanged;
	OperationStatusReporter StatusReporter { get; }
}
