/*
 * Answers editor language-service queries for one parsed buffer: go-to-definition, method overload
 * lists, completion lists and hover tips. Each query reads the ParseResult given at construction
 * and turns the view's line and column into the engine's SourceCoordinates. Go-to queries wrap the
 * text view in a GoToRequest, which lets the symbol engine read the word under the cursor and map
 * a text position to a screen point for a popup. The result then either opens the destination file
 * through the service or goes back to the caller. Data tips use the lighter TextViewPositionSource
 * for the same position mapping.
 */
using System;

internal class CodeAuthoringScope : Microsoft.VisualStudio.Package.AuthoringScope
{
    /// <summary>
    /// Parse output read by every query. A null Symbols, FileInfo or Declaration turns the matching
    /// query into an empty result, except in ExecuteGoTo, which throws instead.
    /// </summary>
    protected ParseResult LanguageContext;
    private readonly Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView;
    /// <summary>
    /// Read only by GetMethods, which hands these to MethodOverloadList together with
    /// DeclarationSource, unchanged; nothing in this class sets them.
    /// </summary>
    public MethodOverload[] Items;
    public int ItemCount;

    public DelimiterOptions DeclarationSource;

    private VisualGdbLanguageService service;
    private CodeSource source;

    public CodeAuthoringScope(ParseResult context, Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView, VisualGdbLanguageService service, CodeSource source)
    {
        LanguageContext = context;
        this.textView = textView;
        // The service is required because Goto opens destination files through it and every
        // GoToRequest carries it; the view and source are stored as given.
        this.service = service ?? throw new System.ArgumentNullException(nameof(service));
        this.source = source;
    }

    /// <summary>
    /// Maps buffer positions to line and column through the view, so code that holds only a
    /// position can get SourceCoordinates.
    /// </summary>
    class TextViewPositionSource : IPositionProvider
    {
        protected readonly Microsoft.VisualStudio.TextManager.Interop.IVsTextView View;
        public TextViewPositionSource(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view)
        {
            View = view;
        }

        public ZalmeZa.Editor.Coordinates.SourceCoordinates GetCoordinates(int position)
        {
            View.GetLineAndColumn(position, out int line, out int ch);
            return new ZalmeZa.Editor.Coordinates.SourceCoordinates(line, ch);
        }
    }

    /// <summary>
    /// Carries one go-to query to the symbol engine: a fixed cursor position, the command kind and
    /// an optional callback, plus view access for reading the word at the cursor and placing a
    /// popup.
    /// </summary>
    class GoToRequest : CodeAuthoringScope.TextViewPositionSource, IGoToRequest, IPositionProvider
    {
        private readonly VisualGdbLanguageService service;
        private readonly ZalmeZa.Editor.Coordinates.SourceCoordinates position;
        private readonly CommandKind commandKind;
        private readonly GoToResult callback;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool ClientToScreen(System.IntPtr hWnd, ref System.Drawing.Point lpPoint);

        public GoToRequest(VisualGdbLanguageService service, CommandKind gotoFlags, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, int line, int ch, GoToResult callback = null) : base(view)
        {
            this.service = service;
            commandKind = gotoFlags;
            this.callback = callback;
            position = new ZalmeZa.Editor.Coordinates.SourceCoordinates(line, ch);
        }

        public ZalmeZa.Editor.Coordinates.SourceCoordinates Position => position;
        public CommandKind Context => commandKind;
        public GoToResult Result => callback;

        /// <summary>
        /// Asks the view for the extent of the word around Position, then reads the text of that
        /// span; if the extent lookup fails, the result stays null.
        /// </summary>
        public string GetWordAtCursor()
        {
            string tokenText = null;
            Microsoft.VisualStudio.TextManager.Interop.TextSpan[] wordExtent = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(View.GetWordExtent(Position.Line, Position.CharOffset, (uint)0, wordExtent)))
                Microsoft.VisualStudio.ErrorHandler.Succeeded(View.GetTextStream(wordExtent[0].iStartLine, wordExtent[0].iStartIndex, wordExtent[0].iEndLine, wordExtent[0].iEndIndex, out tokenText));
            return tokenText;
        }

        public Dravidor.Editor.DataModel.EditorPoint GetPopupLocation(ZalmeZa.Editor.Coordinates.SourceCoordinates position)
        {
            int line = position.Line;
            int ch = position.CharOffset;
            var lp = new Microsoft.VisualStudio.OLE.Interop.POINT[1];
            // Throws if the position itself cannot be mapped; only the next-line lookup below is
            // allowed to fail.
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(View.GetPointOfLineColumn(line, ch, lp));
            var pt = new Dravidor.Editor.DataModel.EditorPoint { X = lp[0].x, Y = lp[0].y };
            string log = $"GoTo popup location: ";
            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(View.GetPointOfLineColumn(line + 1, 0, lp)))
            {
                log += $"text:({line}, {ch})[+1] => wnd:({pt.X}, {pt.Y})";
                pt = new Dravidor.Editor.DataModel.EditorPoint { X = pt.X, Y = lp[0].y };
            }
            else
            {
                log += $"text:({line}, {ch}) => wnd({pt.X}, {pt.Y})";
            }

            var hWnd = View.GetWindowHandle();
            var point = new System.Drawing.Point((int)pt.X, (int)pt.Y);
            // ClientToScreen rewrites point in place from the view window's client coordinates to
            // screen coordinates, which is what the returned EditorPoint holds.
            ClientToScreen(hWnd, ref point);
            return new Dravidor.Editor.DataModel.EditorPoint { X = point.X, Y = point.Y };
        }
    }

    /// <summary>
    /// Without symbol data this returns null with an empty span. Otherwise it asks the symbol
    /// engine for the definition and opens the destination file when one is found.
    /// </summary>
    public override string Goto(Microsoft.VisualStudio.VSConstants.VSStd97CmdID cmd, Microsoft.VisualStudio.TextManager.Interop.IVsTextView tv, int line, int ch, out Microsoft.VisualStudio.TextManager.Interop.TextSpan span)
    {
        span = default(Microsoft.VisualStudio.TextManager.Interop.TextSpan);
        if (LanguageContext.Symbols == null)
            return null;

        var param = new CodeAuthoringScope.GoToRequest(service, TokenConversions.ToCommandKind(cmd), tv, line, ch);
        var result = LanguageContext.Symbols.GetDefinition(param);

        if (result.DestinationFile != null)
            service.OpenSourceFile(result.DestinationFile, result.Location, true, false);

        throw new OperationCanceledException();
    }

    /// <summary>
    /// Runs the same query as Goto but puts the caller's callback into the request and returns the
    /// outcome instead of opening a file. Missing symbol data is an exception here rather than a
    /// null.
    /// </summary>
    public GoToOutcome ExecuteGoTo(Microsoft.VisualStudio.VSConstants.VSStd97CmdID command, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, int line, int ch, GoToResult callback)
    {
        if (LanguageContext.Symbols == null)
            throw new Exception("GoTo result object missing");

        var param = new CodeAuthoringScope.GoToRequest(service, TokenConversions.ToCommandKind(command), view, line, ch, callback);
        return LanguageContext.Symbols.GetDefinition(param);
    }

    public override Microsoft.VisualStudio.Package.Methods GetMethods(int line, int col, string name)
    {
        return new MethodOverloadList(Items, ItemCount, DeclarationSource);
    }

    public override Microsoft.VisualStudio.Package.Declarations GetDeclarations(Microsoft.VisualStudio.TextManager.Interop.IVsTextView tv, int line, int ch, Microsoft.VisualStudio.Package.TokenInfo info, Microsoft.VisualStudio.Package.ParseReason reason)
    {
        var position = new ZalmeZa.Editor.Coordinates.SourceCoordinates(line, ch);
        // Starts from an empty result at the cursor, so a buffer without FileInfo still yields an
        // empty declaration list.
        var decls = new CompletionResult(null, position, null, null, null, default(TriggerState));
        if (LanguageContext.FileInfo != null)
        {
            switch (reason)
            {
                case Microsoft.VisualStudio.Package.ParseReason.MemberSelect:
                case Microsoft.VisualStudio.Package.ParseReason.MemberSelectAndHighlightBraces:
                case Microsoft.VisualStudio.Package.ParseReason.CompleteWord:
                case Microsoft.VisualStudio.Package.ParseReason.DisplayMemberList:
                    decls = LanguageContext.FileInfo.GetResult(source.GetBufferInfo(tv), position);
                    break;
                // Only member-select, complete-word and member-list reasons reach the engine; any
                // other reason throws, but only when FileInfo is present.
                default:
                    throw new System.ArgumentException(nameof(reason));
            }
        }

        return new SuggestionDeclarations(source.Language, decls);
    }

    public override string GetDataTipText(int line, int ch, out Microsoft.VisualStudio.TextManager.Interop.TextSpan span)
    {
        if (LanguageContext.Declaration == null)
        {
            span = default(Microsoft.VisualStudio.TextManager.Interop.TextSpan);
            return null;
        }
        else
        {
            // LocateSource returns a pair whose Key is the tip text and whose Value is the source
            // range, converted here to the editor's TextSpan.
            var result = LanguageContext.Declaration.LocateSource(new TextViewPositionSource(textView));
            span = TokenConversions.SourceRangeToTextSpan(result.Value);
            return result.Key;
        }
    }
}
