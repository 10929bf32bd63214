using System;

/// <summary>
/// The additions that one command of the project tree makes to a target's sources, handed to
/// IProjectWriter.AddSourceFolders inside a using block (the project writers of the tree take it
/// and record nothing in it of their own).
/// </summary>
public sealed class ChangeBatch : IDisposable
{
	public void Dispose()
	{
	}
}
