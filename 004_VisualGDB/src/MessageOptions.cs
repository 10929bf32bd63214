using System;

/// <summary>
/// How the host treats a problem that a project-load check bound: Default asks the user;
/// AutoRepairable lets the repair run without asking (with a null answer).
/// </summary>
[Flags]
public enum MessageOptions
{
	None = 0,
	Default = None,
	AutoRepairable = 1,
}
