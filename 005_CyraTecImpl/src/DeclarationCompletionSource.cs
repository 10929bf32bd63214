/*
 * Supplies the entries of a declaration completion list. A few synthetic keyword items, set up in
 * the constructor from the declaration mode, come first, followed by the symbols held in
 * context.m. Every per-item method takes an id in that combined range and subtracts
 * keywords.Length before indexing context.m, so keyword handling always comes first. Kind names
 * and glyph rows for each CompletionKind are read once, by reflection, into a static table that
 * glyph lookups share. CommitItem writes the chosen text through the base class, then may run a
 * snippet or add a bracket pair after it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

internal partial class DeclarationCompletionSource : CompletionSourceBase
{
    /// <summary>
    /// Indexed by the integer value of CompletionKind. It is filled once by the static constructor
    /// and read by GetKindAttribute, so every instance shares it.
    /// </summary>
    private static readonly CompletionKindAttribute[] kindAttributes;

    private readonly SymbolContext context;
    private readonly DeclarationMode mode;
    /// <summary>
    /// Synthetic items shown before the symbols. Ids below keywords.Length address this array, and
    /// higher ids address context.m at id - keywords.Length. A trailing "(" marks an item whose
    /// commit also inserts an opening bracket.
    /// </summary>
    private readonly string[] keywords;
    private readonly Dictionary<string, VsExpansion> snippets;
    private readonly SnippetExecutor snippetExecutor;
    private readonly bool replaceIdentifier;
    private readonly DateTime timestamp;
    /// <summary>
    /// Taken from context.f.b() in the constructor. It picks which flag IsAccessible tests and
    /// gates underscore filtering.
    /// </summary>
    private readonly bool memberAccess;

    /// <summary>
    /// Attached to CompletionKind fields to give each kind a display name and the glyph row used
    /// when drawing its icon.
    /// </summary>
    private class CompletionKindAttribute : Attribute
    {
        public readonly string Name;
        public readonly GlyphKind Glyph;

        public CompletionKindAttribute(string name, GlyphKind glyph)
        { Name = name; Glyph = glyph; }
    }

    static DeclarationCompletionSource()
    {
        kindAttributes = LoadKindAttributes();
    }

    /// <summary>
    /// Returns null for any value outside the table, and also for kinds whose field carried no
    /// attribute, so callers must check before reading Glyph or Name.
    /// </summary>
    private static CompletionKindAttribute GetKindAttribute(CompletionKind type)
    {
        int iType = (int)type;
        if (iType < 0 || iType >= kindAttributes.Length)
            return null;

        return kindAttributes[iType];
    }

    /// <summary>
    /// Walks the public static fields of the CompletionKind enum, that is its members, and stores
    /// each one's attribute at the slot given by its numeric value. Members without the attribute,
    /// or with a value of 11 or more, leave their slot null.
    /// </summary>
    private static CompletionKindAttribute[] LoadKindAttributes()
    {
        CompletionKindAttribute[] cts = new CompletionKindAttribute[11];
        foreach (var fld in typeof(CompletionKind).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var type = (CompletionKind)fld.GetValue(null);
            object[] attrs = fld.GetCustomAttributes(typeof(CompletionKindAttribute), false);
            if (attrs == null || attrs.Length < 1 || !(attrs[0] is CompletionKindAttribute))
                continue;
            int type_int = (int)type;
            // Values past the fixed 11 slots are dropped instead of overflowing the array.
            if (type_int < cts.Length)
                cts[type_int] = attrs[0] as CompletionKindAttribute;
        }
        return cts;
    }

    #region Resolving declarations

    protected override int GetItemKind(int index)
    {
        return (int)GetCompletionKind(index);
    }

    /// <summary>
    /// Keyword ids always map to Keyword. Symbol ids map from the entry's NodeKind: functions and
    /// methods share Function, both template kinds share Template, and any unlisted node kind falls
    /// back to Variable.
    /// </summary>
    CompletionKind GetCompletionKind(int index)
    {
        if (index < keywords.Length)
            return CompletionKind.Keyword;

        SymbolEntry entry = context.m[index - keywords.Length];
        switch (entry.f)
        {
            case NodeKind.Field:
                return CompletionKind.Field;
            case NodeKind.Class:
                return CompletionKind.Class;
            case NodeKind.Function:
            case NodeKind.Method:
                return CompletionKind.Function;
            case NodeKind.Macro:
                return CompletionKind.Macro;
            case NodeKind.Label:
                return CompletionKind.Label;
            case NodeKind.Variable:
                return CompletionKind.Variable;
            case NodeKind.Typedef:
                return CompletionKind.Typedef;
            case NodeKind.Enum:
                return CompletionKind.Enum;
            case NodeKind.EnumConstant:
                return CompletionKind.EnumItem;
            case NodeKind.FunctionTemplate:
            case NodeKind.ClassTemplate:
                return CompletionKind.Template;
            default:
                return CompletionKind.Variable;
        }
    }
    #endregion

    internal LanguageServices Host { get { return bi; } }

    public DeclarationCompletionSource(LanguageServices services, SymbolContext context, int startLine, int startCharOffset, DeclarationMode mode, DateTime timestamp, Dictionary<string, VsExpansion> snippets, SnippetExecutor snippetExecutor, bool replaceIdentifier)
        : base(services, startLine, startCharOffset)
    {
        this.context = context;
        this.mode = mode;
        // Empty by default, so modes other than the three below show only symbols.
        keywords = new string[0];
        this.snippets = snippets;
        this.snippetExecutor = snippetExecutor;
        this.replaceIdentifier = replaceIdentifier;
        this.timestamp = timestamp;

        if (this.context.c != null && services.h4.y5 < 10)
            PrepareItems();

        memberAccess = context.f.b();

        // Example: in DataSymbol mode with context.f.c equal to "Foo", the one keyword is "Foo(",
        // shown as "Foo" and committed with a "(" after it. Constructor mode would give "new Foo("
        // instead, falling back to context.f.a plus "(" when context.f.c is empty.
        switch (mode)
        {
            default:
                break;
            case DeclarationMode.DataSymbol:
                if (!string.IsNullOrEmpty(context.f.c))
                    keywords = new[] { context.f.c + "(" };
                break;
            case DeclarationMode.Constructor:
                if (!string.IsNullOrEmpty(context.f.c))
                    keywords = new[] { "new " + context.f.c + "(" };
                else if (!string.IsNullOrEmpty(context.f.a))
                    keywords = new[] { context.f.a + "(" };
                break;
            case DeclarationMode.Preprocessor:
                keywords = new[] { "defined" };
                break;
        }
    }

    /// <summary>
    /// Counts the keyword items on top of context.g(), matching the combined id range used by the
    /// other members.
    /// </summary>
    public override int ItemCount { get { return context.g() + keywords.Length; } }

    /// <summary>
    /// Returns null for all three outputs when declaration tips are turned off or the id is a
    /// keyword. A symbol whose name is a snippet key is described by bi.h4.r for that snippet
    /// instead. Otherwise the tooltip comes from bi.v, is logged by length and line count, and may
    /// be replaced by the structured-comment form. sn is a handler that opens the declaration at
    /// declaration.g, .a and .e.
    /// </summary>
    public override string GetDescriptionText(int id, bool typeDesc, out string sig, out string doc, out EventHandler sn)
    {
        if (!bi.h4.g6.CodeCompletion.EnableDeclarationTips)
        {
            doc = sig = null;
            sn = null;
            return null;
        }

        if (id < keywords.Length)
        {
            doc = sig = null;
            sn = null;
            return null;
        }

        id -= keywords.Length;
        string sFunc1 = context.h(id);
        VsExpansion exp;
        if (snippets != null && snippets.TryGetValue(sFunc1, out exp))
        {
            doc = null;
            sig = null;
            sn = null;
            return bi.h4.r(exp);
        }

        using (bi.s6.b_2("Building declaration description for {0}", new object[] { sFunc1 }))
        {
            string sTooltip = bi.v(bk, bj, mode == DeclarationMode.Constructor, context, id, typeDesc, out var declaration);
            // The size summary is only logged when bi.s6.a_2 is false. Split('\n') gives the line
            // count, so "a\nb" counts as 2 lines.
            if (!bi.s6.a_2)
            {
                if (string.IsNullOrEmpty(sTooltip))
                    bi.s6.d_2("Description for {0}: empty", new object[] { sFunc1 });
                else
                    bi.s6.d_2("Description for {0}: {1} characters, {2} lines", new object[] { sFunc1, sTooltip.Length, sTooltip.Split('\n').Length });
            }

            if (bi.h4.g6.CodeCompletion.ParseStructuredCommentsInTooltips)
                sTooltip = vx1.g(declaration) ?? sTooltip;   //If parsing fails, just display the raw comments

            sig = "Declared: ";
            doc = vx1.h(declaration);
            sn = (sender, args) => bi.h4.v3(declaration.g, declaration.a, declaration.e);
            return sTooltip;
        }
    }

    /// <summary>
    /// Keywords and entries flagged Special get fixed icons from bi.h4.s1. All others index a grid
    /// with six access columns per glyph row.
    /// </summary>
    public override int GetGlyphIndex(int id)
    {
        if (id < keywords.Length)
            return bi.h4.s1(CompletionOptions.IconKind.Keyword);

        id -= keywords.Length;
        SymbolEntry type = context.m[id];
        if ((type.d & MemberFlags.Special) == MemberFlags.Special)
            return bi.h4.s1(CompletionOptions.IconKind.Special);

        c6 glyphItem;
        switch (type.b)
        {
            case mt1.Private:
                glyphItem = c6.Private;
                break;
            case mt1.Protected:
                glyphItem = c6.Protected;
                break;
            case mt1.Public:
            default:
                glyphItem = c6.Public;
                break;
        }
        // GetCompletionKind expects a combined id, so the keyword count is added back here.
        CompletionKind kind = GetCompletionKind(id + keywords.Length);

        GlyphKind colorIdx = GlyphKind.Other;
        CompletionKindAttribute cts = GetKindAttribute(kind);
        if (cts != null)
            colorIdx = cts.Glyph;

        // Row times six plus the access column; for example, a glyph row of value 2 with an access
        // value of 1 gives index 13.
        return (int)colorIdx * 6 + (int)glyphItem;
    }

    /// <summary>
    /// Reports the first-column image of a kind's glyph row (Glyph * 6, the same base GetGlyphIndex
    /// adds access to) and its display name. It reports -1 and null when the kind has no attribute.
    /// </summary>
    public static void GetKindInfo(int iId, out int iImage, out string sName)
    {
        CompletionKindAttribute cts = GetKindAttribute((CompletionKind)iId);
        if (cts == null)
        {
            iImage = -1;
            sName = null;
            return;
        }

        iImage = (int)cts.Glyph * 6;
        sName = cts.Name;
    }

    /// <summary>
    /// An id of -1 yields an empty string. Keyword text is shown without its trailing "(", so "new
    /// Foo(" displays as "new Foo".
    /// </summary>
    public override string GetDisplayText(int id)
    {
        if (id == -1)
            return "";
        if (id < keywords.Length)
            return keywords[id].TrimEnd('(');

        id -= keywords.Length;
        return context.h(id);
    }

    /// <summary>
    /// For symbols, counts the '_' characters of context.i starting at entry.h, stopping at the
    /// first other character or after entry.a characters. A name "__init" gives 2, and a name made
    /// only of underscores gives its full length.
    /// </summary>
    protected override int GetLeadingUnderscoreCount(int index)
    {
        if (index < keywords.Length)
            return base.GetLeadingUnderscoreCount(index);

        SymbolEntry entry = context.m[index - keywords.Length];
        int count = 0;
        for (; count < entry.a; count++)
        {
            if (context.i[entry.h + count] != '_')
                break;
        }

        return count;
    }

    public override string GetSortText(int id)
    {
        return GetDisplayText(id);
    }

    public override int GetNameLength(int id)
    {
        if (id < keywords.Length)
            return base.GetNameLength(id);

        // Symbol names report entry.a as their length, the same bound used by the underscore
        // count.
        return context.m[id - keywords.Length].a;
    }

    /// <summary>
    /// Keywords and best-match entries are never reported as accessible. With member access, an
    /// entry passes unless marked Inaccessible; otherwise it must be explicitly marked Accessible.
    /// </summary>
    public override bool IsAccessible(int id)
    {
        if (id < keywords.Length)
            return false;

        id -= keywords.Length;

        SymbolEntry entry = context.m[id];
        if ((entry.d & MemberFlags.BestMatch) != 0)
            return false;
        if (memberAccess)
            return (entry.d & MemberFlags.Inaccessible) == 0;
        return (entry.d & MemberFlags.Accessible) != 0;
    }

    public override bool IsTypeMember(int id)
    {
        if (id < keywords.Length)
            return false;

        id -= keywords.Length;

        return context.m[id].c == TypeKind.Member || (context.m[id].d & MemberFlags.TypeMember) != 0;
    }

    /// <summary>
    /// Sets bit k for every kind k present among the symbols, plus bit 0 whenever there is any
    /// keyword item. For example, symbols of kinds 2 and 5 with one keyword give 1 + 4 + 32 = 37.
    /// </summary>
    public int GetKindMask()
    {
        int typeMask = 0;
        for (int i = 0; i < context.m.Length; i++)
            typeMask |= 1 << GetItemKind(i + keywords.Length);

        if (keywords.Length != 0)
            typeMask |= 1;

        return typeMask;
    }

    /// <summary>
    /// Underscore filtering applies only during member access and when the option is on.
    /// </summary>
    protected override bool UnderscoreFilteringEnabled { get { return memberAccess && bi.h4.g6.CodeCompletion.EnableUnderscoreFiltering; } }
    public override bool SmartSuggestionEnabled { get { return bi.h4.g6.CodeCompletion.EnableSmartSuggestionUI; } }
    public override int KindCount { get { return 11; } }

    private bool ShouldInsertAsTyped(string sDecl)
    {
        return bi.h4.b1(sDecl);
    }

    /// <summary>
    /// Returns false without inserting when a symbol id is out of range, or commitState is 0, and
    /// the text is not inserted as typed. Otherwise it writes sDecl through d1, then either runs a
    /// matching snippet on Tab or Enter or adds the pending bracket. It returns true even if adding
    /// the bracket throws.
    /// </summary>
    public override bool CommitItem(IVsTextView view, string sDecl, int id, int commitState, char cNextChar, out string sInserted)
    {
        char cBracket = '\0';
        // Forcing commitState to 1 keeps the zero-state rejection below from blocking a Tab
        // commit.
        if (cNextChar == '\t') //Make Tab process selected item regardless of what typed previously
            commitState = 1;

        if (id >= 0 && id < keywords.Length)
        {
            // Keyword text replaces whatever was typed. Its "(" is moved into cBracket so the
            // bracket logic below adds it, and that logic skips a bracket that is already there.
            sDecl = keywords[id];
            if (sDecl.EndsWith("("))
            {
                sDecl = sDecl.Substring(0, sDecl.Length - 1);
                cBracket = '(';
            }
            else
                cBracket = '\0';
        }
        else
        {
            // Tab and Enter always commit the selected item, so bi.h4.b1 is only asked about other
            // characters.
            bool insertAsTyped = cNextChar != '\t' && cNextChar != '\r' && ShouldInsertAsTyped(sDecl);
            // A ':' typed on an otherwise blank line keeps the typed text. IsAtLineStart returns
            // null rather than false when that does not hold, hence the comparison with true.
            if (!insertAsTyped && cNextChar == ':')
                insertAsTyped = IsAtLineStart(view) == true;

            if (!insertAsTyped)
            {
                id -= keywords.Length;

                if (id < 0 || id >= context.m.Length || commitState == 0)
                {
                    sInserted = null;
                    return false;
                }

                var type = context.m[id];
                sDecl = context.h(id);

                // Function templates are caught by this branch, so the template branch below only
                // adds '<' for class templates, and skips it when the next character is already
                // '<'.
                if (type.f == NodeKind.Function || type.f == NodeKind.FunctionTemplate || type.f == NodeKind.Method)
                {
                    if (bi.h4.g6.CodeCompletion.InsertBracketsAfterFunctionCalls)
                        cBracket = '(';
                }
                else if (base.m.g6.CodeCompletion.AutoInsertTemplateBrackets)
                {
                    if (type.f == NodeKind.FunctionTemplate || type.f == NodeKind.ClassTemplate)
                        if (cNextChar != '<')
                            cBracket = '<';
                }
            }
        }

        // The last argument is true only when replacing the identifier, no bracket is pending and
        // the next character is not a space.
        var TextPos = d1(view, sDecl, replaceIdentifier, replaceIdentifier && cNextChar != ' ' && cBracket == '\0');
        sInserted = sDecl;
        if ((cNextChar == '\t' || cNextChar == '\r') && snippets != null)
        {
            if (snippets.TryGetValue(sDecl, out var snippet))
            {
                // The span covers the just-inserted name on TextPos.Line, ending at
                // TextPos.CharOffset and starting sDecl.Length characters earlier.
                snippetExecutor.e_2(snippet, new TextSpan() { iStartLine = TextPos.Line, iEndLine = TextPos.Line, iStartIndex = TextPos.CharOffset - sDecl.Length, iEndIndex = TextPos.CharOffset });
                // Unless the option requires an extra Tab, a Tab is sent right away.
                if (!bi.h4.g6.CodeCompletion.RequireExtraTabForSnippets)
                    w(view, '\t');
                return true;
            }
        }


        try
        {
            if (cBracket != '\0')
            {
                ErrorHandler.ThrowOnFailure(view.GetBuffer(out var buffer));
                buffer.GetLengthOfLine(TextPos.Line, out int iLineLength);
                ErrorHandler.ThrowOnFailure(buffer.GetLineText(TextPos.Line, TextPos.CharOffset, TextPos.Line, iLineLength, out string sTail));

                // If the text after the name already starts with the bracket, or with a space and
                // the bracket, the caret just moves past it so no second bracket is typed.
                if (sTail.Length >= 1 && sTail[0] == cBracket)
                    view.SetCaretPos(TextPos.Line, TextPos.CharOffset + 1);
                else if (sTail.Length >= 2 && sTail[0] == ' ' && sTail[1] == cBracket)
                    view.SetCaretPos(TextPos.Line, TextPos.CharOffset + 2);
                else
                {
                    if (bi.h4.g6.CodeCompletion.InsertSpacesAfterFunctionCalls)
                        w(view, ' ');

                    try
                    {
                        // bi.l stays true only while the bracket is written and bi.bo runs. The
                        // finally block resets it even if either throws.
                        bi.l = true;
                        w(view, cBracket);
                        bi.bo(cBracket);
                        // The caret position is saved after the '<' is written. The closing '>' is
                        // then typed and the caret put back between the angle brackets.
                        if (cBracket == '<' && ErrorHandler.Succeeded(view.GetCaretPos(out int iLine, out int iChar)))
                        {
                            w(view, '>'); // for the case of templates
                            view.SetCaretPos(iLine, iChar);
                        }
                    }
                    finally
                    {
                        bi.l = false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            bi.s6.f_2(ex, "while trying to suggest a function/method call");
        }
        return true;
    }

    /// <summary>
    /// Checks the text of line bk from column 0 to bj. It returns true if that text is blank and
    /// null otherwise, including when the read throws, and never false.
    /// </summary>
    private bool? IsAtLineStart(IVsTextView view)
    {
        try
        {
            if (ErrorHandler.Succeeded(view.GetTextStream(bk, 0, bk, bj, out string currentLine)) && currentLine.Trim() == "")
                return true;
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Only non-keyword items get an icon, and only with type-matching icons enabled: green for
    /// Assignable, else yellow for Compatible, else none.
    /// </summary>
    public override System.Drawing.Image GetIcon(int id)
    {
        if (id < keywords.Length)
            return null;
        if (bi.h4.g6.CodeCompletion.ShowTypeMatchingIcons)
        {
            MemberFlags type = context.m[id - keywords.Length].d;
            if ((type & MemberFlags.Assignable) != 0)
                return CppLanguageService.Properties.Resources.green6;
            if ((type & MemberFlags.Compatible) != 0)
                return CppLanguageService.Properties.Resources.yellow6;
        }

        return null;
    }

    protected override int GroupCount { get { return 2; } }
    /// <summary>
    /// Keywords and best-match or assignable entries go to group 0, compatible ones to 1, and all
    /// others to 2.
    /// </summary>
    protected override int GetAccessGroup(int index)
    {
        if (index < keywords.Length)
            return 0;

        MemberFlags dwFlags = context.m[index - keywords.Length].d;
        if ((dwFlags & (MemberFlags.BestMatch | MemberFlags.Assignable)) != 0)
            return 0;
        if ((dwFlags & MemberFlags.Compatible) != 0)
            return 1;

        return 2;
    }

    public override int TypeMask { get { return bi.h4.g6.CodeCompletion.Preferences.DefaultTypeMask; } set { bi.h4.g6.CodeCompletion.Preferences.DefaultTypeMask = value; } }

    /// <summary>
    /// Maps a cursor kind to a glyph row. Kinds not listed come back as (GlyphKind)(-1).
    /// </summary>
    internal static GlyphKind MapToGlyphKind(CursorKind kind)
    {
        switch (kind)
        {
            case CursorKind.Macro:
                return GlyphKind.Macro;
            case CursorKind.GlobalVariable:
            case CursorKind.StaticVariable:
                return GlyphKind.Variable;
            case CursorKind.Class:
            case CursorKind.Constructor:
                return GlyphKind.Class;
            case CursorKind.Function:
            case CursorKind.FunctionPrototype:
            case CursorKind.Method:
            case CursorKind.StaticMethod:
            case CursorKind.Destructor:
            case CursorKind.FunctionTemplate:
            case CursorKind.VirtualMethod:
            case CursorKind.PureVirtualMethod:
            case CursorKind.MethodPrototype:
            case CursorKind.OverrideMethod:
                return GlyphKind.Method;
            case CursorKind.Typedef:
            case CursorKind.EnumConstant:
            case CursorKind.Field:
            case CursorKind.StaticField:
            case CursorKind.TypeAlias:
            case CursorKind.LocalVariable:
            case CursorKind.Parameter:
            case CursorKind.Label:
                return GlyphKind.Other;
            case CursorKind.Namespace:
                return GlyphKind.Namespace;
            case CursorKind.Enum:
                return GlyphKind.Enum;
            case CursorKind.ClassTemplate:
            case CursorKind.ClassTemplateSpecialization:
                return GlyphKind.Template;
            default:
                return (GlyphKind)(-1);
        }
    }

    /// <summary>
    /// A digit commits the list, whether it is the first character of key or, with an empty key,
    /// the trigger character. Everything else defers to the base class.
    /// </summary>
    public override Nullable<bool> IsCommitChar(string key, int triggerId, char triggerChar)
    {
        if (!string.IsNullOrEmpty(key) && key[0] >= '0' && key[0] <= '9' || string.IsNullOrEmpty(key) && triggerChar >= '0' && triggerChar <= '9')
            return true;
        return base.IsCommitChar(key, triggerId, triggerChar);
    }

    /// <summary>
    /// Only for C++: if the character just before the caret is '.', it becomes "-&gt;". bj is then
    /// increased by one for the extra character. Any failure leaves the text as it is.
    /// </summary>
    public override void ReplaceDotWithArrow(IVsTextView view)
    {
        if (context.f.d == LanguageKind.CPlusPlus)
        {
            try
            {
                if (ErrorHandler.Succeeded(view.GetCaretPos(out int iLine, out int iChar)) && iChar >= 1)
                {
                    if (ErrorHandler.Failed(view.GetTextStream(iLine, iChar - 1, iLine, iChar, out string s)) || s != ".")
                        return;
                    view.ReplaceTextOnLine(iLine, iChar - 1, 1, "->", 2);
                    bj++;
                }
            }
            catch
            {
            }
        }
    }
}
