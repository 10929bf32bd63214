/*
 * Editor tagger provider that offers refactoring tags only for buffers whose content type is the
 * VisualGDB C/C++ type, handing creation to RefactorTaggerFactory.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

[Export(typeof(IViewTaggerProvider))]
[ContentType("text")]
[TagType(typeof(RefactorTag))]
[Name("VisualGDB rename smart tag provider")]
public class RenameHighlightTaggerProvider : IViewTaggerProvider
{
	public ITagger<T> CreateTagger<T>(ITextView view, Microsoft.VisualStudio.Text.ITextBuffer buffer) where T : ITag
	{
		try
		{
			string typeName = buffer.ContentType.TypeName;
			Diagnostics2.Log.Info("RenameHighlightSmartTaggerProvider: creating tagger for " + typeName + "...");
			if (typeName != "C/C++ (VisualGDB)")
				return null;
			// The cast gives null when the tagger does not implement ITagger<T>, so a request for
			// another tag type gets no tagger; exceptions are logged and also give null.
			var rv = RefactorTaggerFactory.Create(view, buffer) as ITagger<T>;
			if(rv != null)
				Diagnostics2.Log.Info("RenameHighlightSmartTaggerProvider: created tagger for " + typeName + "...");

			return rv;
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "RenameHighlightSmartTaggerProvider: failed to create a smart tagger");
			return null;
		}
	}
}
