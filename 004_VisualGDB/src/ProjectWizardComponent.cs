using System;
using Dravidor.GUI.Portable.Legacy;
using VisualGDB;
using VisualGDB.Backend.TeamSettings;

/// <summary>
/// The host that runs the program's actions (AppHost.ActionRunner): the console runner of the
/// command-line program, the GUI host of its windows, or the IDE package. It holds the user's
/// settings and the pooled connections, shows the progress of itemized operations and takes
/// their log.
/// </summary>
public partial interface ProjectWizardComponent
{
	/// <summary>
	/// Whether a user can answer questions (false in the command-line program).
	/// </summary>
	bool IsInteractive { get; }

	VisualGDBSettings Settings { get; }

	/// <summary>
	/// The major version of the IDE that hosts the program (17 for 17.x); 0 in hosts outside an IDE.
	/// </summary>
	int IdeVersion { get; }

	/// <summary>
	/// The team settings engine, where the host keeps one; null otherwise.
	/// </summary>
	TeamSettingsEngine TeamSettings { get; }

	/// <summary>
	/// Runs code on the thread of the host's user interface (inline where the host has none).
	/// </summary>
	UiDispatcher UiDispatcher { get; }

	/// <summary>
	/// The solution that the IDE has open; null in hosts outside the IDE.
	/// </summary>
	SettingsFileFilter ActiveSession { get; }

	/// <summary>
	/// Whether actions wait in the host's queue to run once it is ready (the IDE package queues
	/// them until its add-in is up); false in hosts that run each action at once.
	/// </summary>
	bool HasPendingActions { get; }

	/// <summary>
	/// Runs an operation of several tasks (topCategoryNames, in order), showing its progress.
	/// An exception of the operation goes to the error handler, if any, and reaches the caller
	/// unless the handler marks it handled.
	/// </summary>
	_ResultType RunItemized<_ResultType>(ItemizedAction<_ResultType> action, string friendlyActionName, ErrorHandler preparator, params string[] topCategoryNames);

	void Log(string msg);
	void LogError(Exception ex, string diagnosticMessage);
}
