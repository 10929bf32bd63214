/*
 * Exported through MEF as the peek item source provider for VisualGDB C/C++ buffers, it returns a
 * PeekableItemSource only when the buffer's property bag holds a non-null CppSource. Every other
 * path returns null, including any exception thrown along the way, and the editor reads null as no
 * peek support for that buffer.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Threading;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using MeldeTia.Tools;

[ContentType("C/C++ (VisualGDB)")]
[SupportsStandaloneFiles(true)]
[Name("VisualGDB Peekable Item Source Provider")]
[Export(typeof(IPeekableItemSourceProvider))]
public partial class PeekableItemSourceProvider : IPeekableItemSourceProvider
{
    public IPeekableItemSource TryCreatePeekableItemSource(ITextBuffer textBuffer)
    {
        try
        {
            // The attribute also admits content types derived from this one, so the exact name
            // check turns those buffers away.
            if (textBuffer.ContentType.TypeName != "C/C++ (VisualGDB)")
            {
                Log.w1.l("Not a CppEngine source. Skipping PeekableItemSource creation");
                return null;
            }
            // The CppSource must already be stored in the buffer properties under its own type as
            // key, or no source can be built.
            if (textBuffer.Properties.ContainsProperty(typeof(CppSource)))
            {
                CppSource property = textBuffer.Properties.GetProperty<CppSource>(typeof(CppSource));
                if (property != null)
                {
                    Log.w1.l("Creating PeekableItemSoruce for " + textBuffer?.ToString());
                    return new PeekableItemSource(property, textBuffer, this.a);
                }
                Log.w1.l("No source associated with " + textBuffer?.ToString() + ". Cannot create a peekable item source.");
            }
            else
            {
                Log.w1.l("No backend client found. Could not create the PeekableItemSource");
            }
            return null;
        }
        catch (Exception exception)
        {
            // Catching here keeps a failure inside this provider and reports it as null instead.
            Log.w1.j(exception, "Failed to create a PeekableItemSource");
            return null;
        }
    }
}
