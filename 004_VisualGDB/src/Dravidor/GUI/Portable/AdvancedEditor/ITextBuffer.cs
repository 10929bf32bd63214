using Dravidor.GUI.Portable.Tooltips;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The document an advanced editor shows: its lines as the view lays them out, the selection,
	/// the language behind it and its tooltips. (Part 005 has a different ITextBuffer, the text
	/// buffer of the IDE's editor, in the global namespace: files that see both name this one in
	/// full.)
	/// </summary>
	public interface ITextBuffer : ILineProvider
	{
		TextEditorBase View { get; }

		CopyRange Selection { get; }

		/// <summary>
		/// The language of the document; it handles clicks with modifier keys (go to definition
		/// and the like).
		/// </summary>
		CompletionBase Root { get; }

		ILanguageInformation LanguageInformation { get; }

		AdvancedTooltipManager TooltipManager { get; }
	}
}
