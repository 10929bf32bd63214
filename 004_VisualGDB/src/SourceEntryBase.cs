using System;

/// <summary>
/// A script file of a FileCollection: its path, whether it came from an auxiliary search root,
/// the description its Description block gives (or null), and the error of its last load (or
/// null).
/// </summary>
public interface SourceEntryBase
{
	string FilePath { get; }
	bool IsAuxiliary { get; }
	string Description { get; }
	Exception LoadError { get; }
}
