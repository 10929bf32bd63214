using System;

/// <summary>
/// Tells that a configuration was added to or removed from a project's configuration list
/// (IStatusNotifier.StatusChanged): Message is the configuration's name.
/// </summary>
public class SourceEventArgs : EventArgs
{
	public string Message;
	public EventOwner Source;
}
