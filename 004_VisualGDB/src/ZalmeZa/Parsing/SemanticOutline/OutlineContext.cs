using ZalmeZa.Documents;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Where an outline is asked for: the file, the editor that has it open (null when it is not
	/// open) and the file the request came from, which relative names are resolved against.
	/// </summary>
	public class OutlineContext
	{
		public readonly DocumentPath File;
		public readonly EditorContext Editor;
		public readonly DocumentPath RelativeTo;

		public OutlineContext(DocumentPath file, EditorContext editor, DocumentPath relativeTo)
		{
			File = file;
			Editor = editor;
			RelativeTo = relativeTo;
		}
	}
}
