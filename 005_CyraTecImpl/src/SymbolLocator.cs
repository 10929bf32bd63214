/*
 * Builds two lookup tables from a parsed symbol block and the source text, then answers hover,
 * quick-info and navigation queries against them. The first table is a list of tokens with source
 * ranges; the second is a map of macro spans keyed by byte offset. Hover and quick-info queries
 * first map the requested coordinates through the ClangSourceAnalyzer, accepting a one-character
 * shift either way. They then find the token by walking from a remembered index, so successive
 * nearby queries move only a few steps. The walk only finds the right token if _LexicalTokens is
 * in source order. Navigation uses only the macro map and the analyzer's RdbInfo.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalmeZa;
using GalleRio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

internal class SymbolLocator
{
    SourceCoordinates _HoverStart;
    /// <summary>
    /// Index of the token matched by the last lookup; FindLexicalTokenLocation starts its walk here
    /// and resets it to 0 when it falls outside the list.
    /// </summary>
    int _LexicalTokenForCurrentHover;

    readonly ClangSourceAnalyzer _TokenProvider;

    /// <summary>
    /// Filled once in the constructor; each entry's text runs from the symbol's offset over the
    /// characters accepted by CharClassifier.e.
    /// </summary>
    List<TokenEntry> _LexicalTokens = new List<TokenEntry>();
    /// <summary>
    /// Keyed by the byte offset d.b of each entry of a.p.e; CreateNavigation looks positions up
    /// here, so only exact starts of those spans match.
    /// </summary>
    Dictionary<int, ImplementationHint> _MacroDefinitions = new Dictionary<int, ImplementationHint>();

    public SymbolLocator(CodeSenseBackend.SourceText file, RdbInfoBlock a, ClangSourceAnalyzer tokenProvider)
    {
        _TokenProvider = tokenProvider;

        //Initialize search caches
        List<ClangSourceAnalyzer.AddressedItem<int, RdbInfoBlock.ParseData.SymbolDefinition>> dataSet = new List<ClangSourceAnalyzer.AddressedItem<int, RdbInfoBlock.ParseData.SymbolDefinition>>();
        // Each entry of a.p.b is wrapped with its d.k so PairWithAddresses can attach source
        // coordinates and a text offset to it.
        foreach (var d in a.p.b)
            dataSet.Add(new ClangSourceAnalyzer.AddressedItem<int, RdbInfoBlock.ParseData.SymbolDefinition>(d.k, d));

        int srcLength = file.Text.Length;
        foreach (var d in ClangSourceAnalyzer.PairWithAddresses<RdbInfoBlock.ParseData.SymbolDefinition>(file, dataSet))
        {
            var dd = d;
            var kvp = dd.Address;
            int offset = kvp.Value;
            if (offset >= srcLength)
                continue;
            // Entries whose offset lies past the end of the text, or whose first character fails
            // CharClassifier.e, are dropped; an offset sitting on a rejected character gives len 0
            // and is skipped.
            int searchEnd = offset;
            while (searchEnd < srcLength && CharClassifier.e(file.Text[searchEnd]))
                searchEnd++;
            int len = searchEnd - offset;
            if (len == 0)
                continue;
            RdbInfoBlock.ParseData.SymbolDefinition data = dd.Payload;
            RdbInfoBlock.RdbTypeInfo l;
            // Type info normally comes from a.i keyed by Payload.d, and a symbol without an entry
            // there is dropped; only PreprocessorActions symbols whose d is 0xFFFFFFFF get a type
            // info built from their own text instead.
            if ((data.g() == SymbolKind2.PreprocessorActions) && (dd.Payload.d == 0xFFFFFFFF))
                l = new RdbInfoBlock.RdbTypeInfo(file.Text.Substring(offset, len), null);
            else if (!a.i.TryGetValue(dd.Payload.d, out l))
                continue;

            kvp = dd.Address;
            var st = kvp.Key;
            kvp = dd.Address;
            // The stored text uses the same offset and length as the extent, so Text and the
            // extent describe the same characters.
            _LexicalTokens.Add(new TokenEntry(dd.Payload, new SourceRange(st, kvp.Key + new CoordinateOffset() { a = 0, b = len }), file.Text.Substring(offset, len), l));
        }

        // This scan works on file.Bytes, casting each byte to char for CharClassifier.e and
        // decoding the span as UTF-8, so its offsets and lengths count bytes rather than
        // characters.
        foreach (var d in a.p.e)
        {
            int offset = d.b;
            if (offset >= file.Bytes.Length)
                continue;
            int searchEnd = offset;
            while (searchEnd < file.Bytes.Length && CharClassifier.e((char)file.Bytes[searchEnd]))
                searchEnd++;
            int len = searchEnd - offset;
            if (len == 0)
                continue;
            // A repeated d.b overwrites the earlier entry, so the last one for an offset wins.
            _MacroDefinitions[d.b] = new ImplementationHint(d, System.Text.Encoding.UTF8.GetString(file.Bytes, offset, len));
        }
    }

    /// <summary>
    /// Tries to resolve s as given, then the character before it, then the one after, and reports
    /// which one succeeded in a. When a neighbour succeeds, the char offset is stepped back by one,
    /// so s keeps pointing at the requested column while carrying whatever else the resolution set.
    /// At char offset 0 the left neighbour is not tried. Returns false with the char offset
    /// restored when none of the three resolves.
    /// </summary>
    bool GetEquivalentPositionInDocument(ref SourceCoordinates s, out AdjustKind a)
    {
        a = AdjustKind.None;
        if (_TokenProvider.TryResolveSource(ref s, LocationMapper.MappingMode.None))
            return true;

        if (s.CharOffset > 0)
        {
            s.CharOffset--;
            if (_TokenProvider.TryResolveSource(ref s, LocationMapper.MappingMode.None))
            {
                a = AdjustKind.PreviousChar;
                s.CharOffset++;
                return true;
            }
            s.CharOffset++;
        }

        s.CharOffset++;
        if (_TokenProvider.TryResolveSource(ref s, LocationMapper.MappingMode.None))
        {
            a = AdjustKind.NextChar;
            s.CharOffset--;
            return true;
        }
        s.CharOffset--;

        return false;
    }

    /// <summary>
    /// Moves _LexicalTokenForCurrentHover from its last value toward the token holding the
    /// position: backward while the position is before Extent.i, forward while it is after
    /// Extent.c. The list must be non-empty. The index can stop on a token that does not contain
    /// the position, such as in a gap between tokens or before the first one, so callers test the
    /// range again.
    /// </summary>
    void FindLexicalTokenLocation(SourceCoordinates accurateActualHoverStart)
    {
        if (_LexicalTokenForCurrentHover < 0 || _LexicalTokenForCurrentHover >= _LexicalTokens.Count)
        {
            _LexicalTokenForCurrentHover = 0;
            _HoverStart = new SourceCoordinates(0, 0);
        }

        if (accurateActualHoverStart < _LexicalTokens[_LexicalTokenForCurrentHover].Extent.i)
        {
            while (accurateActualHoverStart < _LexicalTokens[_LexicalTokenForCurrentHover].Extent.i)
            {
                if (_LexicalTokenForCurrentHover > 0)
                    _LexicalTokenForCurrentHover--;
                else
                    return;
            }
        }
        else if (accurateActualHoverStart > _LexicalTokens[_LexicalTokenForCurrentHover].Extent.c)
        {
            while (accurateActualHoverStart > _LexicalTokens[_LexicalTokenForCurrentHover].Extent.c && _LexicalTokenForCurrentHover < _LexicalTokens.Count - 1)
            {
                _LexicalTokenForCurrentHover++;
            }
        }
    }

    /// <summary>
    /// Returns the token under the position, or a default TokenEntry when the list is empty, the
    /// position cannot be resolved, range.d() fails, the position lies outside the token, or the
    /// token's two ends are on different lines.
    /// </summary>
    internal TokenEntry FindEntryAt(ITextBuffer buffer, CppFileSession session, SourceCoordinates accurateActualHoverStart)
    {
        if (_LexicalTokens.Count == 0)
            return new TokenEntry();

        SourceCoordinates ss = accurateActualHoverStart;

        AdjustKind a;
        if (!GetEquivalentPositionInDocument(ref ss, out a))
            return new TokenEntry();

        FindLexicalTokenLocation(ss);

        SourceRange range = _LexicalTokens[_LexicalTokenForCurrentHover].Extent;
        if (!range.d())
            return new TokenEntry();

        if (ss < range.i || ss > range.c)
            return new TokenEntry();

        if (range.c.Line != range.i.Line)
            return new TokenEntry();

        return _LexicalTokens[_LexicalTokenForCurrentHover];
    }

    /// <summary>
    /// Runs the same checks as FindEntryAt, then checks where inside the token the hover sits. For
    /// a token from column 10 to 15 hovered at 15, tokenLen and spanLen are both 5, so the hover is
    /// at the token's end. It is accepted only if the character before flatExtent.a resolves
    /// without adjustment.
    /// </summary>
    internal ISmartTagResolver FindQuickInfo(ITextBuffer buffer, CppFileSession session, ISmartTagSpanProvider flatExtent, out FlatSpan extent)
    {
        extent = new FlatSpan();
        if (_LexicalTokens.Count == 0)
            return null;

        if (flatExtent.a.Line != flatExtent.b.Line || flatExtent.a.Line != flatExtent.g.Line)     //Spans over multiple lines are not allowed
            return null;

        SourceCoordinates ss = flatExtent.a;
        AdjustKind a;

        if (!GetEquivalentPositionInDocument(ref ss, out a))
            return null;

        FindLexicalTokenLocation(ss);

        SourceRange range = _LexicalTokens[_LexicalTokenForCurrentHover].Extent;

        if (!range.d())
            return null;

        if (ss < range.i || ss > range.c)
            return null;

        if (range.c.Line != range.i.Line)
            return null;

        // Tokens for which data.j() is true get no quick info.
        RdbInfoBlock.ParseData.SymbolDefinition data = _LexicalTokens[_LexicalTokenForCurrentHover].Token;
        if (data.j())
            return null;

        int tokenLen = range.c.CharOffset - range.i.CharOffset;                       //A canonical length of the token
        int expLen = flatExtent.b.CharOffset - flatExtent.g.CharOffset;               //Length of the expression

        int spanLen = ss.CharOffset - range.i.CharOffset;                             //A len from the identifier start

        if (spanLen < 0)
            return null;

        if (spanLen == tokenLen)
        {
            SourceCoordinates prevChar = flatExtent.a + new CoordinateOffset() { a = 0, b = -1 };
            AdjustKind prevAdjust;
            if (!GetEquivalentPositionInDocument(ref prevChar, out prevAdjust) || prevAdjust != AdjustKind.None)
                return null;
        }
        else if (spanLen == 0)
        {
            if (a == AdjustKind.PreviousChar)
                return null;
            SourceCoordinates prevChar = _TokenProvider.MapToOriginal(ss + new CoordinateOffset() { a = 0, b = -1 }, LocationMapper.MappingMode.None);
            if (!prevChar.Valid)
                return null;            //We are already at the beginning of the file
        }

        // A shifted resolution is only accepted at the matching token edge: a left-neighbour match
        // must be at the token's end, a right-neighbour match at its start.
        switch (a)
        {
            case AdjustKind.PreviousChar:
                if (spanLen != tokenLen)
                    return null;
                break;
            case AdjustKind.NextChar:
                if (spanLen != 0)
                    return null;
                break;
        }

        if (ss == range.c && expLen <= 0)
            return null;           //Ignore empty expressions at the end of tokens

        // The hover start is moved back by spanLen, the distance from Extent.i, so the lookup
        // begins at the token's first character and covers the token plus the expression.
        SourceCoordinates newActualHoverStart = flatExtent.a + new CoordinateOffset() { a = 0, b = -spanLen };
        ResultLookup lsi = new ResultLookup(_LexicalTokens[_LexicalTokenForCurrentHover], buffer, session, newActualHoverStart, tokenLen + expLen);

        // When lsi.o is set no result is returned and extent stays default.
        if (lsi.o)
            return null;

        extent = lsi.c;
        return lsi;
    }

    /// <summary>
    /// Only acts when the hover maps to an offset that is a key of _MacroDefinitions; an unmapped
    /// position (-1) or any other offset gives null and a default activeSpan.
    /// </summary>
    public ISmartTagSession CreateNavigation(ITextBuffer src, IVsTextView textView, CppFileSession session, SourceCoordinates accurateActualHoverStart, out FlatSpan activeSpan)
    {
        int char_offset = _TokenProvider.GetOffset(accurateActualHoverStart, LocationMapper.MappingMode.None);
        activeSpan = new FlatSpan();
        if (char_offset == -1)
            return null;

        ImplementationHint def;
        if (_MacroDefinitions.TryGetValue(char_offset, out def))
        {
            if (_TokenProvider.RdbInfo == null || _TokenProvider.RdbInfo.m == null)
                return null;

            // Each value in def.Token.a is converted through RdbInfo.e into the array passed to
            // the navigation result.
            RdbInfoBlock.RdbTypeInfo[] defStrings = ArrayExtensions.k<uint, RdbInfoBlock.RdbTypeInfo>(def.Token.a, x => _TokenProvider.RdbInfo.e(x));

            RdbInfoBlock.RdbFunctions.RdbFunctionEntry fileAttrs = _TokenProvider.RdbInfo.w(char_offset);
            if (!fileAttrs.e())
                return null;

            // A missing key leaves fileFlags at its default, which then goes through the same
            // Function check.
            RdbInfoBlock.RdbSymbolInfo fileFlags;
            _TokenProvider.RdbInfo.c().TryGetValue(fileAttrs.f, out fileFlags);
            if (fileFlags.a != SymbolKind2.Function)
                return null;

            RdbInfoBlock.RdbTypeInfo name = _TokenProvider.RdbInfo.e(fileAttrs.f);
            if (name.a == null)
                return null;

            // The active span covers the macro text's length starting at the hover position.
            activeSpan = SpanFactory.a(accurateActualHoverStart, def.Text.Length, src);
            return new NavigationResult(src, textView, accurateActualHoverStart, def.Token, name, def.Text, defStrings, session);
        }

        return null;
    }

    /// <summary>
    /// A default instance stands for no match; FindEntryAt returns one whenever a check fails.
    /// </summary>
    public struct TokenEntry
    {
        public readonly RdbInfoBlock.ParseData.SymbolDefinition Token;
        public readonly SourceRange Extent;
        public string Text;
        public readonly RdbInfoBlock.RdbTypeInfo Kind;

        public TokenEntry(RdbInfoBlock.ParseData.SymbolDefinition data, SourceRange r, string t, RdbInfoBlock.RdbTypeInfo d)
        {
            Token = data;
            Extent = r;
            Text = t;
            Kind = d;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1} = {2}", Text, Token.g(), Kind.b());
        }
    }

    /// <summary>
    /// Pairs an entry of a.p.e with the text decoded from its byte span.
    /// </summary>
    public struct ImplementationHint
    {
        public readonly RdbInfoBlock.ParseData.SymbolToken Token;
        public readonly string Text;

        public ImplementationHint(RdbInfoBlock.ParseData.SymbolToken references, string macroName)
        {
            Token = references;
            Text = macroName;
        }

        public override string ToString()
        {
            return "(Implement " + Text + ")";
        }
    }

    /// <summary>
    /// Records which neighbour of the requested position GetEquivalentPositionInDocument resolved;
    /// FindQuickInfo uses it to accept shifts only at token edges.
    /// </summary>
    private enum AdjustKind
    {
        None = 0,
        PreviousChar = 1,
        NextChar = 2,
    }
}
