/*
 * Full editor surface that combines document, view, text, event, command, decoration and selection
 * roles, plus insertion of a snippet into a source range.
 */
using ZalmeZa.Editor.Coordinates;

namespace CppProjectEngine.Interfaces
{
	public interface ISourceFileEditorWithSnippets : ISourceDocument, EditorView, ITextSource, TextDocument2, IEditorDocumentEvents, IEditorCommands, IEditorDecorations, IEditorSelection
	{
		void InsertCodeSnippet(string snippet, SourceRange sourceRange);
	}
}
