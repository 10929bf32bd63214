using System;

/// <summary>
/// How DebugIntegration.OpenDocument opens a file: in the designer view, only when it is open
/// already, in the text view it is already shown in, as a provisional (preview) document, or
/// without activating its window. None opens it in the primary view.
/// </summary>
[Flags]
public enum OpenDocumentFlags
{
	None = 0,
	Designer = 1,
	CheckIfAlreadyOpen = 2,
	AttachToExistingTextView = 4,
	MarkNewFileAsTemporary = 8,
	NoActivate = 16,
}
