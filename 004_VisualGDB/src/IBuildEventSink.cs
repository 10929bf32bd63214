/*
 * Callbacks for build progress: start, reset, reported errors, and project load, change or notify
 * events with their provider.
 */
using System.Collections.Generic;

public interface IBuildEventSink
{
	void OnBuildStarted(IMessageHandler handler);
	void Reset();
	void ReportErrors(IEnumerable<BuildError> errors);
	void OnProjectLoaded(IActionProvider provider);
	void OnProjectChanged(IActionProvider provider, ActionError error);
	void Notify(IActionProvider provider, ActionError error, bool isFinal);
}
