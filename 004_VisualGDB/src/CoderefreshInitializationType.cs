using System;

/// <summary>
/// What a reload of the Vitis project does besides reading the workspace again.
/// </summary>
[Flags]
public enum CoderefreshInitializationType
{
	/// <summary>
	/// Only the workspace is read again (its tree or settings changed); XSCT keeps running.
	/// </summary>
	GUIAspectChanged = 0,
	/// <summary>
	/// XSCT is stopped and started again.
	/// </summary>
	ReplaceWithNewCoder = 1,
	/// <summary>
	/// The recorded file versions are dropped, so the load checks the environment again.
	/// </summary>
	EnvironmentCheckNeeded = 2,
	/// <summary>
	/// The configure log also writes its output (the BSPs are regenerated).
	/// </summary>
	ForceRegeneration = 4,
}
