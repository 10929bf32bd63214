using System;

/// <summary>
/// What a repair did, reported to RepairContext.SetResult; the values combine.
/// </summary>
[Flags]
public enum PromptResult
{
	None = 0,
	OK = 1,
	Cancel = 2,
	Completed = 4,
	Modified = 8,
	Repaired = 0x10,
	Resolved = 0x20,
	Updated = 0x40,
	SettingsChanged = 0x80,
	Retry = 0x100,
	ReloadProject = 0x200,
}
