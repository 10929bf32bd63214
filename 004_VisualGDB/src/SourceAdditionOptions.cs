using System;

/// <summary>
/// How IProjectWriter.AddSourceFolders adds files: DoNotOutputConfirmation leaves out the message
/// that says that every file was already in the target.
/// </summary>
[Flags]
public enum SourceAdditionOptions
{
	None = 0,
	Default = None,
	DoNotOutputConfirmation = 1,
}
