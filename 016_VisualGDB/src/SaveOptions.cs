using System;

/// <summary>
/// What DebugIntegration.SaveAllDocuments does after saving every open document: CloseAll also
/// closes them (asking about the ones that changed meanwhile).
/// </summary>
[Flags]
public enum SaveOptions
{
	None = 0,
	CloseAll = 1,
}
