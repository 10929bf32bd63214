using System;

/// <summary>
/// A tracing session cannot start because the project's output lacks what tracing needs: the
/// relocation records were not found, or the project's settings do not ask the linker for them.
/// The debug engine offers the matching fix for the settings file named here.
/// </summary>
public class IncompleteTracingSetupException : Exception
{
	public enum NotReadyReason
	{
		RelocationRecordsNotFound,
		MissingRelocationRecordsInProjectSettings,
	}

	public readonly NotReadyReason Reason;
	public readonly string SettingsFilePath;

	public IncompleteTracingSetupException(NotReadyReason reason, string settingsFilePath, string message)
		: base(message)
	{
		Reason = reason;
		SettingsFilePath = settingsFilePath;
	}
}
