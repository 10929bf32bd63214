/*
 * Builds a refactoring tagger for a view and buffer, or returns null when no SmartTagSource can be
 * created for them.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

class RefactorTaggerFactory
{
	public static object Create(ITextView view, Microsoft.VisualStudio.Text.ITextBuffer buffer)
	{
		var source = SmartTagSource.TryCreateFor(view, buffer);
		if (source == null)
			return null;

		return new RefactorTagger(source);
	}
}
