using System;

/// <summary>
/// Where a CodeJumps label shows its text (an annotation label in the editor). CodeJumpsService
/// pushes the text of a tracked target through UpdateContent and stops tracking the target once
/// the label raises Disposed.
/// </summary>
public interface LabelHost
{
	void UpdateContent(LabelContent content);
	event EventHandler Disposed;
}
