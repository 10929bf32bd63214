using System;
using ZalmeZa.Documents;

/// <summary>
/// The text of a document that a project edits (EditableFileStore.GetEditableText): read from
/// the file while no editor has the document open; while one has, Text is null and the edit goes
/// through the open document.
/// </summary>
internal class EditableTextHandle
{
	readonly Func<string> _ReadText;
	readonly Func<bool> _IsOpen;

	public readonly DocumentPath Path;

	public bool IsClaimed { get; internal set; }

	public EditableTextHandle(DocumentPath path, Func<string> readText, Func<bool> isOpen)
	{
		Path = path;
		_ReadText = readText;
		_IsOpen = isOpen;
	}

	public bool IsOpenInEditor => _IsOpen();

	public string Text => IsOpenInEditor ? null : _ReadText();

	public override string ToString() => Path.ToString();
}
