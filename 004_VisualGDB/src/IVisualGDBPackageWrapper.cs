using System;
using VisualGDB;

/// <summary>
/// A project's settings file opened for reading or editing (IProjectInfo.OpenSettings). Disposing it
/// saves the settings when they were opened for writing.
/// </summary>
public interface IVisualGDBPackageWrapper : IDisposable
{
	VisualGDBProjectSettings2 ProjectSettings { get; }

	/// <summary>
	/// Makes the wrapper save the settings when it is disposed, even if it was opened read-only.
	/// </summary>
	void MarkDirty();
}
