/*
 * Creates a PeekableItemSource for VisualGDB C/C++ buffers, including standalone files. It uses
 * the EngineClient stored in the buffer's property bag under its own type, together with
 * m_PeekResultFactory. Other content types, a missing or null client, and any exception all lead
 * to a log line and a null return. A null return means the buffer gets no peek support from this
 * provider.
 */
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using ZalmeZa;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;
using System;
using System.ComponentModel.Composition;

[Export(typeof(IPeekableItemSourceProvider))]
[ContentType("C/C++ (VisualGDB)")]
[Name("VisualGDB Peekable Item Source Provider")]
[SupportsStandaloneFiles(true)]
public partial class PeekableItemSourceProvider : IPeekableItemSourceProvider
{
    public IPeekableItemSource TryCreatePeekableItemSource(ITextBuffer textBuffer)
    {
        try
        {
            // This repeats the ContentType attribute filter, so a buffer of another type still
            // gets null if the method is called for it.
            if (textBuffer.ContentType.TypeName != "C/C++ (VisualGDB)")
            {
                Diagnostics2.Log.Info("Not a CppEngine source. Skipping PeekableItemSource creation");
                return null;
            }

            // The EngineClient must already be attached to the buffer; without it, the peek source
            // would have nothing to ask for symbols.
            if (textBuffer.Properties.ContainsProperty(typeof(EngineClient)))
            {
                EngineClient src = textBuffer.Properties.GetProperty<EngineClient>(typeof(EngineClient));
                if (src != null)
                {
                    Diagnostics2.Log.Info("Creating PeekableItemSoruce for " + textBuffer);
                    return new PeekableItemSource(src, textBuffer, m_PeekResultFactory);
                }
                else
                    Diagnostics2.Log.Info("No source associated with " + textBuffer +
                                          ". Cannot create a peekable item source.");
            }
            else
                Diagnostics2.Log.Info("No backend client found. Could not create the PeekableItemSource");
        }
        catch (Exception e)
        {
            // Exceptions are logged and the method falls through to return null rather than
            // propagating into the editor.
            Diagnostics2.Log.Error(e, "Failed to create a PeekableItemSource");
        }

        return null;
    }
}
