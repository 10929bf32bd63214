/*
 * Adapts an IVsTextLines buffer to the editor's text-buffer interfaces. Line counts, line lengths
 * and position conversions call the buffer directly, and ErrorHandler.ThrowOnFailure turns any
 * failed HRESULT into an exception. Text reads and token lookups are sent through the dispatcher.
 * Token kinds and newline text come from the optional CppSource, with fixed fallbacks when it is
 * absent.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using CppProjectEngine.Interfaces;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor;

class SourceEditorBase : ITokenTextBuffer, ITextBuffer, ICommentableTextBuffer, IPreprocessorSymbolSource
{
    protected readonly CppLanguageService2 project;
    protected readonly IVsTextLines textLines;
    protected readonly CppSource editorContext; //May be null

    public SourceEditorBase(CppLanguageService2 projectModel, IVsTextLines textLines, CppSource tokenEditor)
    {
        project = projectModel;
        this.textLines = textLines;
        editorContext = tokenEditor;
    }

    public int LineCount
    {
        get
        {
            int lines;
            // A failed HRESULT throws here rather than returning whatever the out parameter holds.
            ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out lines));
            return lines;
        }
    }

    public int GetLineLength(int line)
    {
        int length;
        ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(line, out length));
        return length;
    }

    public int GetCharPosition(SourceCoordinates pos)
    {
        int result;
        // Converts a line and character offset into an absolute character position in the buffer;
        // GetCoordinatesAt performs the reverse conversion.
        ErrorHandler.ThrowOnFailure(textLines.GetPositionOfLineIndex(pos.Line, pos.CharOffset, out result));
        return result;
    }

    public virtual void ReplaceText(SourceRange range, string text)
    {
        // Unlike GetText, this call runs on the calling thread rather than through the dispatcher.
        // The range is treated as inclusive at its start and exclusive at its end.
        VsTextLinesExtensions.ReplaceText(textLines, range.InclusiveStart, range.ExclusiveEnd, text);
    }

    public string GetText(SourceRange range, bool exclusive)
    {
        // Buffer access is marshalled to the dispatcher thread, so these methods may be called
        // from background threads.
        return ExtensionHost.ServiceLocator.GetDispatcher().Invoke(() => VsTextLinesExtensions.GetText(textLines, range, exclusive));
    }

    public TokenSpan GetTokenAt(SourceCoordinates coordinates)
    {
        return ExtensionHost.ServiceLocator.GetDispatcher().Invoke(() =>
        {
            // Without a CppSource there is no colorizer state, so an empty token of kind 0 at the
            // requested offset is returned.
            if (editorContext == null)
                return new TokenSpan(0, coordinates.CharOffset, coordinates.CharOffset);

            // A negative offset asks only for the line's starting color state, returned as an
            // empty span.
            if (coordinates.CharOffset < 0)
                return new TokenSpan(editorContext.GetLineColorState(coordinates.Line), 0, 0);

            // The colorizer's token kind and its start and end indexes on the line become the
            // returned span.
            var token = editorContext.GetTokenInfo(coordinates.Line, coordinates.CharOffset);
            return new TokenSpan(token.Token, token.StartIndex, token.EndIndex);
        });
    }

    public SourceCoordinates GetCoordinatesAt(int position)
    {
        int line, index;
        ErrorHandler.ThrowOnFailure(textLines.GetLineIndexOfPosition(position, out line, out index));
        return new SourceCoordinates(line, index);
    }

    public string GetNewLineText(int lineNumber)
    {
        // "\r\n" is used both when there is no CppSource and when it returns null for the line.
        return editorContext?.GetNewLine(lineNumber) ?? "\r\n";
    }
}
