using ZalmeZa.Editor.TextDocumentCommands;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A command target over editable text that can be made read-only: its editing commands then
	/// change nothing (the presenter's IsReadOnly is passed on to it).
	/// </summary>
	public abstract class EditableTextTarget : IEditableDocument
	{
		public bool IsReadOnly { get; set; }

		public abstract ISelectionCommands Selection { get; }

		public abstract IEditingCommands Editing { get; }

		public abstract IDocumentViewCommands View { get; }
	}
}
