using System;

/// <summary>
/// How a tool window pane is set up (ToolWindowPane2): EnableProjectFilterByDefault hands the
/// controller's supportsDevelopment choice (its command shows whenever a solution is open, not
/// only while debugging); EnableCallStackFilterByDefault enables the pane right away.
/// </summary>
[Flags]
public enum ToolWindowFlags
{
	DefaultFlags = 0,
	EnableProjectFilterByDefault = 1,
	EnableCallStackFilterByDefault = 2,
}
