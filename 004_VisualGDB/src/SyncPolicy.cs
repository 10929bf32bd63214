using System;

/// <summary>
/// How a directory is synchronized or listed.
/// </summary>
[Flags]
public enum SyncPolicy
{
	None = 0,
	/// <summary>
	/// The host's fast synchronization is switched off (the host-wide settings disable it); files
	/// are transferred one by one.
	/// </summary>
	a = 1,
	/// <summary>
	/// A listing includes the subdirectories and their contents, not only the directory itself.
	/// </summary>
	h = 2,
}
