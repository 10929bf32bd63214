/*
 * Provides two completion sources. ObjectCompletionSource shows a list of arbitrary objects by
 * ToString and lets a CommitRequested subscriber take over the commit. SymbolCompletionSource
 * presents symbol results from an rv2 source, preceded by zero or one PrefixItems chosen from the
 * mode in the constructor. Its index-based members first check whether the index falls within
 * PrefixItems, and otherwise subtract PrefixItems.Length to address Source.e. Per-kind names,
 * image groups and shortcut characters come from KindInfoAttribute values, gathered by reflection
 * into KindTable once in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CppLanguageService;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using CyraTec;
using System.Drawing;
using ZalmeZa;
using MeldeTia.Tools;

partial class ObjectCompletionSource : ye1
{
    public ObjectCompletionSource(nh2 owner, int line, int column, List<object> items, ed defaultKind) : base(owner, line, column)
    {
        Items = items;
        DefaultKind = defaultKind;
    }
    public override int ItemCount
    {
        get
        {
            return Items.Count;
        }
    }
    public override string GetDisplayText(int index)
    {
        return Items[index].ToString();
    }
    public override string GetInsertText(int index)
    {
        return Items[index].ToString();
    }
    /// <summary>
    /// Every item shares one image: DefaultKind cast directly to an index.
    /// </summary>
    public override int GetImageIndex(int index)
    {
        return (int)DefaultKind;
    }
    public override bool AllowsSelection
    {
        get
        {
            return true;
        }
    }
    public override bool IsSelectable(int index)
    {
        return true;
    }
    public override bool IsEmphasized(int index)
    {
        return false;
    }
    public override int Priority
    {
        get
        {
            return 0;
        }
    }
    protected override int GetItemKind(int index)
    {
        return 0;
    }
    public override string GetDescription(int index, bool extended, out string prefix, out string linkText, out EventHandler linkHandler)
    {
        prefix = linkText = null;
        linkHandler = null;
        return null;
    }
    protected override bool IsFilterable
    {
        get
        {
            return false;
        }
    }
    /// <summary>
    /// Space commits; any other character returns null rather than false.
    /// </summary>
    public override bool? IsCommitChar(string text, int position, char commitChar)
    {
        if (commitChar == ' ')
            return true;
        else
            return null;
    }

    public event aa CommitRequested;

    /// <summary>
    /// Tab forces matchFlags to 1, so a Tab commit proceeds even without a match. A handler that
    /// sets handled owns the commit, and if it also sets forwardChar the commit character is passed
    /// to f1. Otherwise the item's ToString text is inserted through e and returned in
    /// insertedText.
    /// </summary>
    public override bool TryCommit(IVsTextView view, string typedText, int index, int matchFlags, char commitChar, out string insertedText)
    {
        if (commitChar == '\t')
            matchFlags = 1;
        insertedText = null;
        if (index < 0 || index > Items.Count || matchFlags == 0)
            return false;

        bool handled = false;
        bool forwardChar = false;
        if (CommitRequested != null)
            CommitRequested(this, view, typedText, Items[index], commitChar, ref handled, ref forwardChar);
        if (handled)
        {
            if (forwardChar)
                f1(view, commitChar);
            return true;
        }

        e(view, Items[index].ToString(), false, false);
        insertedText = Items[index].ToString();
        return true;
    }

    internal void CommitWithTab(IVsTextView view)
    {
        f1(view, '\t');
    }
}

partial class SymbolCompletionSource : ye1
{
    /// <summary>
    /// Placed on fields of the enum t. BuildKindTable reads it to map each kind to a display name,
    /// an image group and a shortcut character.
    /// </summary>
    private class KindInfoAttribute : Attribute
    {
        public readonly string Name;
        public readonly ed ImageGroup;
        public readonly char ShortcutChar;

        public KindInfoAttribute(string name, ed imageGroup, char shortcutChar)
        {
            this.Name = name;
            this.ImageGroup = imageGroup;
            this.ShortcutChar = shortcutChar;
        }
    }
    /// <summary>
    /// Returns null for kinds outside the table and for slots whose field carries no attribute.
    /// </summary>
    static KindInfoAttribute GetKindAttribute(t kind)
    {
        int index = (int)kind;
        if (index < 0 || index >= KindTable.Length)
            return null;
        return KindTable[index];
    }
    /// <summary>
    /// The table has a fixed 11 slots, matching ImageKindCount. Fields whose value is 11 or more,
    /// or that lack the attribute, are skipped and leave null slots. Only the first attribute on a
    /// field is used.
    /// </summary>
    static KindInfoAttribute[] BuildKindTable()
    {
        KindInfoAttribute[] table = new KindInfoAttribute[11];
        foreach (FieldInfo field in typeof(t).GetFields(BindingFlags.Static | BindingFlags.Public))
        {
            t kind = (t)field.GetValue(null);
            object[] attributes = field.GetCustomAttributes(typeof(KindInfoAttribute), false);
            if (attributes == null || attributes.Length < 1 || !(attributes[0] is KindInfoAttribute))
                continue;
            int index = (int)kind;
            if (index >= table.Length)
                continue;
            table[index] = attributes[0] as KindInfoAttribute;
        }
        return table;
    }
    protected override int GetItemKind(int index)
    {
        return (int)GetSymbolKind(index);
    }
    /// <summary>
    /// Prefix items always map to t.j. Source entries map by their k93 kind: functions and methods
    /// share one kind, both template kinds share another, and unlisted kinds fall back to t.k, the
    /// same as variables.
    /// </summary>
    t GetSymbolKind(int index)
    {
        if (index < PrefixItems.Length)
            return t.j;
        ww2 entry = Source.e[index - PrefixItems.Length];
        switch (entry.a)
        {
            case k93.FieldDecl:
                return t.m;
            case k93.ClassDecl:
                return t.l;

            case k93.FunctionDecl:
            case k93.CXXMethod:
                return t.c;
            case k93.MacroDefinition:
                return t.d;
            case k93.Keyword:
                return t.e;
            case k93.VarDecl:
                return t.k;
            case k93.TypedefDecl:
                return t.g;
            case k93.EnumDecl:
                return t.b;
            case k93.EnumConstantDecl:
                return t.i;
            case k93.FunctionTemplate:
            case k93.ClassTemplate:
                return t.f;
            default:
                return t.k;
        }
    }

    internal nh2 Owner
    {
        get
        {
            return u;
        }
    }

    readonly bool IsMemberContext;
    /// <summary>
    /// PrefixItems starts empty and gets at most one item, depending on mode. ak.f adds d.b + "(";
    /// ak.b adds "new " + d.b + "(", or d.a + "(" when d.b is empty; ak.e adds "defined"; ak.c adds
    /// d.a. A trailing '(' is stripped for display and becomes a bracket on commit.
    /// </summary>
    public SymbolCompletionSource(nh2 owner, rv2 source, int line, int column, ak mode, DateTime createdAt, Dictionary<string, VsExpansion> snippets, aq context, bool acceptsTabCommit) : base(owner, line, column)
    {
        this.Source = source;
        Mode = mode;
        PrefixItems = new string[0];
        SnippetsByName = snippets;
        this.Context = context;
        AcceptsTabCommit = acceptsTabCommit;
        CreatedAt = createdAt;
        // p1 runs only when Source.f is set and VSVersion is below 10.
        if (Source.f != null && owner.i2.VSVersion < 10)
            p1();
        f52 info = source.d;
        // Computed once here. It drives IsSelectable's Hidden/Visible rule and
        // UsesUnderscoreFiltering.
        IsMemberContext = info.f();
        switch (mode)
        {
            default:
                break;
            case ak.f:
                if (!string.IsNullOrEmpty(source.d.b))
                {
                    PrefixItems = new string[] { source.d.b + "(" };
                    break;
                }
                break;
            case ak.b:
                if (!string.IsNullOrEmpty(source.d.b))
                {
                    PrefixItems = new string[] { "new " + source.d.b + "(" };
                    break;
                }
                else if (!string.IsNullOrEmpty(source.d.a))
                {
                    PrefixItems = new string[] { source.d.a + "(" };
                    break;
                }
                break;
            case ak.e:
                PrefixItems = new string[] { "defined" };
                break;

            case ak.c:
                if (!string.IsNullOrEmpty(source.d.a))
                {
                    PrefixItems = new string[] { source.d.a };
                    break;
                }
                break;
        }
    }
    public override int ItemCount
    {
        get
        {
            // The total is the source count plus the prefix items, which occupy indexes 0 to
            // PrefixItems.Length - 1.
            return Source.b() + PrefixItems.Length;
        }
    }
    /// <summary>
    /// Returns no description when declaration tips are off or for prefix items. A snippet with the
    /// entry's name takes precedence over the declaration. Otherwise the declaration text is built
    /// under a logging scope and replaced by lg3.b's structured-comment result when that setting is
    /// on and the result is non-null. It is returned with a "Declared: " link that opens the
    /// declaration's location.
    /// </summary>
    public override string GetDescription(int index, bool extended, out string prefix, out string linkText, out EventHandler linkHandler)
    {
        if (!u.i2.Settings.CodeCompletion.EnableDeclarationTips
            || index < PrefixItems.Length)
        {
            prefix = null;
            linkText = null;
            linkHandler = null;
            return null;
        }
        index -= PrefixItems.Length;

        string name = Source.i(index);

        VsExpansion expansion;
        if (SnippetsByName != null && SnippetsByName.TryGetValue(name, out expansion))
        {
            prefix = null;
            linkText = null;
            linkHandler = null;
            return u.i2.BuildSnippetDescription(expansion);
        }

        using (u.u2.a_2("Building declaration description for {0}", name))
        {
            string description = u.w3(br, CaretColumn, Mode == ak.b, Source, index, extended, out var declaration);
            if (u.u2.g)
            {
                if (string.IsNullOrEmpty(description))
                    u.u2.e_2("Description for {0}: empty", name);
                else
                    u.u2.e_2("Description for {0}: {1} characters, {2} lines", name, description.Length, description.Split('\n').Length);
            }
            if (u.i2.Settings.CodeCompletion.ParseStructuredCommentsInTooltips)
                description = lg3.b(declaration) ?? description;
            prefix = "Declared: ";
            linkText = lg3.g(declaration);
            linkHandler = (sender, args) => u.i2.OpenLocation(declaration.a, declaration.g, declaration.b);
            return description;
        }
    }
    /// <summary>
    /// Prefix items show a bulb and snippets a snippet image. Other entries use an image list laid
    /// out in groups of six per kind group, so the index is ImageGroup * 6 plus the availability
    /// offset; e.g. group 2 with offset 1 gives 13. Kinds without an attribute use group ed.t.
    /// </summary>
    public override int GetImageIndex(int index)
    {
        if (index < PrefixItems.Length)
            return u.i2.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.Bulb);

        index -= PrefixItems.Length;
        if ((Source.e[index].b & ff2.Snippet) == ff2.Snippet)
            return u.i2.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.Snippet);

        s61 access;
        switch (Source.e[index].c)
        {
            case vb3.NotAvailable:
                access = s61.b;
                break;
            case vb3.Deprecated:
                access = s61.a;
                break;
            case vb3.Available:
            default:
                access = s61.f;
                break;
        }

        // GetSymbolKind expects an overall index, so the prefix count is added back.
        t kind = GetSymbolKind(index + PrefixItems.Length);
        ed group = ed.t;
        KindInfoAttribute info = GetKindAttribute(kind);
        if (info != null)
            group = info.ImageGroup;
        return (int)group * 6 + (int)access;
    }
    /// <summary>
    /// imageIndex is the first image of the kind's group (offset 0). Unknown kinds yield -1, null
    /// and '\0'.
    /// </summary>
    public static void GetKindInfo(int kind, out int imageIndex, out string name, out char shortcutChar)
    {
        KindInfoAttribute info = GetKindAttribute((t)kind);
        if (info == null)
        {
            imageIndex = -1;
            name = null;
            shortcutChar = '\0';
        }
        else
        {
            imageIndex = (int)info.ImageGroup * 6;
            name = info.Name;
            shortcutChar = info.ShortcutChar;
        }
    }
    /// <summary>
    /// Index -1 gives an empty string. Prefix items are shown without their trailing '(', so "new
    /// Foo(" displays as "new Foo".
    /// </summary>
    public override string GetDisplayText(int index)
    {
        if (index == -1)
            return "";
        if (index < PrefixItems.Length)
            return PrefixItems[index].TrimEnd('(');
        index -= PrefixItems.Length;
        return Source.i(index);
    }
    /// <summary>
    /// Counts '_' characters at the start of the entry's text in the Source.k buffer, beginning at
    /// entry.d and reading at most entry.g characters; e.g. "__init" gives 2.
    /// </summary>
    protected override int CountLeadingUnderscores(int index)
    {
        if (index < PrefixItems.Length)
            return base.CountLeadingUnderscores(index);
        ww2 entry = Source.e[index - PrefixItems.Length];
        int count;
        for (count = 0; count < entry.g; count++)
        {
            if (Source.k[entry.d + count] != '_')
                break;
        }
        return count;
    }
    public override string GetInsertText(int index)
    {
        return GetDisplayText(index);
    }
    /// <summary>
    /// Source entries rank by their g field; prefix items use the base rank.
    /// </summary>
    public override int GetRank(int index)
    {
        if (index < PrefixItems.Length)
            return base.GetRank(index);
        return Source.e[index - PrefixItems.Length].g;
    }
    /// <summary>
    /// Prefix items and QualifiedLookup entries are never selectable. In a member context an entry
    /// is selectable unless flagged Hidden; elsewhere it must be flagged Visible.
    /// </summary>
    public override bool IsSelectable(int index)
    {
        if (index < PrefixItems.Length)
            return false;

        index -= PrefixItems.Length;
        if ((this.Source.e[index].b & ff2.QualifiedLookup) != 0)
            return false;

        if (this.IsMemberContext)
            return (Source.e[index].b & ff2.Hidden) == 0;
        else
            return (Source.e[index].b & ff2.Visible) != 0;
    }
    /// <summary>
    /// An entry is emphasized when its priority is High or it carries the Preferred flag; prefix
    /// items never are.
    /// </summary>
    public override bool IsEmphasized(int index)
    {
        if (index < PrefixItems.Length)
            return false;
        index -= PrefixItems.Length;
        return Source.e[index].f == hp3.High || (Source.e[index].b & ff2.Preferred) != 0;
    }
    /// <summary>
    /// Sets one bit per kind present among the source entries, so kinds 3 and 10 give 0x408. Any
    /// prefix item also sets bit 0.
    /// </summary>
    public int ComputeTypeMask()
    {
        int mask = 0;
        for (int i = 0; i < Source.e.Length; i++)
            mask |= 1 << GetItemKind(i + PrefixItems.Length);
        if (PrefixItems.Length != 0)
            mask |= 1;
        return mask;
    }
    /// <summary>
    /// Underscore filtering applies only in a member context, and only when the setting is on.
    /// </summary>
    protected override bool UsesUnderscoreFiltering
    {
        get
        {
            return IsMemberContext && u.i2.Settings.CodeCompletion.EnableUnderscoreFiltering;
        }
    }
    public override bool UsesLegacyListGui
    {
        get
        {
            return u.i2.EffectiveSuggestionListGUI == CppLanguageServiceSettings.SuggestionListGUIType.Native;
        }
    }
    public override int ImageKindCount
    {
        get
        {
            return 11;
        }
    }

    bool IsKeyword(string text)
    {
        return u.i2.IsKeyword(text);
    }
    /// <summary>
    /// The inserted name comes from the first case that applies. A prefix item is used as is, its
    /// trailing '(' becoming the bracket to add. The typed text is used if it is a keyword and the
    /// commit character is neither Tab nor Enter, or if ':' is typed with only whitespace before
    /// the caret. Otherwise the selected source entry is used. Tab forces matchFlags to 1.
    /// </summary>
    public override bool TryCommit(IVsTextView view, string typedText, int index, int matchFlags, char commitChar, out string insertedText)
    {
        char bracket = '\0';

        if (commitChar == '\t')
            matchFlags = 1;

        string name;
        if (index >= 0 && index < PrefixItems.Length)
        {
            name = PrefixItems[index];
            if (name.EndsWith("("))
            {
                name = name.Substring(0, name.Length - 1);
                bracket = '(';
            }
            else
                bracket = '\0';
        }
        else if (commitChar != '\t' && commitChar != '\r' && IsKeyword(typedText))
        {
            name = typedText;
        }
        else if (commitChar == ':' && IsLineBlankBeforeCaret(view) == true)
        {
            name = typedText;
        }
        else
        {
            index -= PrefixItems.Length;
            if (index < 0 || index > Source.e.Length || matchFlags == 0)
            {
                insertedText = null;
                return false;
            }

            ww2 entry = Source.e[index];
            name = Source.i(index);

            // Functions and methods get '(' when InsertBracketsAfterFunctionCalls is set.
            // Otherwise class templates get '<' when AutoInsertTemplateBrackets is set, unless '<'
            // was the commit character.
            if (entry.a == k93.FunctionDecl || entry.a == k93.FunctionTemplate || entry.a == k93.CXXMethod)
            {
                if (u.i2.Settings.CodeCompletion.InsertBracketsAfterFunctionCalls)
                    bracket = '(';
            }
            else if (this.w.Settings.CodeCompletion.AutoInsertTemplateBrackets)
            {
                if (entry.a == k93.FunctionTemplate || entry.a == k93.ClassTemplate)
                    if (commitChar != '<')
                        bracket = '<';
            }

            // MatchedCFunction entries are not inserted by name. The word described by Source.a is
            // wrapped as the argument of a call to name, and the method returns before the snippet
            // and bracket steps.
            if ((entry.b & ff2.MatchedCFunction) != 0)
            {
                if (!Source.a.c())
                    throw new Exception("Unable to commit matched C function");
                insertedText = null;
                WrapArgumentInCall(view, br, Source.a.d, Source.a.a, name, entry.b);
                return true;
            }
        }

        // position is where the inserted name ends; the snippet span and bracket checks below are
        // computed from it.
        SourceCoordinates position = e(view, name, AcceptsTabCommit, AcceptsTabCommit && bracket == '\0' && (commitChar == 0 || commitChar == '\t' || commitChar == '\n'));
        insertedText = name;
        // On Tab or Enter, a snippet with the same name is expanded over the just-inserted name;
        // for "for" ending at offset 12, the span is 9..12. Unless RequireExtraTabForSnippets is
        // set, a Tab is also passed to f1.
        if ((commitChar == '\t' || commitChar == '\r') && SnippetsByName != null)
        {
            VsExpansion expansion;
            if (SnippetsByName.TryGetValue(name, out expansion))
            {
                Context.a_2(expansion, new TextSpan() { iStartLine = position.Line, iEndLine = position.Line, iStartIndex = position.CharOffset - name.Length, iEndIndex = position.CharOffset });

                if (!u.i2.Settings.CodeCompletion.RequireExtraTabForSnippets)
                    f1(view, '\t');
                return true;
            }
        }

        try
        {
            if (bracket != 0)
            {
                IVsTextLines lines;
                ErrorHandler.ThrowOnFailure(view.GetBuffer(out lines));
                int lineLength;
                lines.GetLengthOfLine(position.Line, out lineLength);
                string rest;
                ErrorHandler.ThrowOnFailure(lines.GetLineText(position.Line, position.CharOffset, position.Line, lineLength, out rest));
                // If the bracket already follows the name, directly or after one space, the caret
                // just moves past it instead of inserting another.
                if (rest.Length >= 1 && rest[0] == bracket)
                {
                    view.SetCaretPos(position.Line, position.CharOffset + 1);
                }
                else if (rest.Length >= 2 && rest[0] == ' ' && rest[1] == bracket)
                {
                    view.SetCaretPos(position.Line, position.CharOffset + 2);
                }
                else
                {
                    if (u.i2.Settings.CodeCompletion.InsertSpacesAfterFunctionCalls)
                        f1(view, ' ');

                    // u1 is held true while the bracket is typed and is reset in finally, even if
                    // typing throws.
                    try
                    {
                        u.u1 = true;
                        f1(view, bracket);
                        u.g1(bracket);

                        int caretLine, caretColumn;
                        // For '<', a '>' is typed and the caret is put back between the pair.
                        if (bracket == '<' && ErrorHandler.Succeeded(view.GetCaretPos(out caretLine, out caretColumn)))
                        {
                            f1(view, '>');
                            view.SetCaretPos(caretLine, caretColumn);
                        }
                    }
                    finally
                    {
                        u.u1 = false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A bracket failure is only logged: the name stays inserted and the commit still
            // reports success.
            u.u2.f_2(ex, "while trying to suggest a function/method call");
        }
        return true;
    }
    /// <summary>
    /// Replaces the text from start up to the end of the current word span with a call. Without
    /// SingleArgument, function foo with argument x becomes "foo(x, )" and the caret lands after ",
    /// "; with it, the result is "foo(x)" and the caret ends after ')'. TakeAddress prefixes
    /// '&amp;' to the argument. A span that covers several lines, lies on another line, or ends
    /// before start + length throws.
    /// </summary>
    void WrapArgumentInCall(IVsTextView view, int line, int start, int length, string functionName, ff2 flags)
    {
        TextSpan span = ye1.d1(view, -1, -1);
        if (span.iEndLine != span.iStartLine || span.iEndLine != line)
            throw new Exception(string.Format("Unexpected multi-line span ({0}..{1}/{2})", span.iStartLine, span.iEndLine, line));
        if (span.iEndIndex < start + length)
            throw new Exception(string.Format("Unexpected word span ({0}..{1}/{2} +{3})", span.iStartIndex, span.iEndIndex, start, length));
        string text;
        ErrorHandler.ThrowOnFailure(view.GetTextStream(line, start, line, span.iEndIndex, out text));
        string argument = text.Substring(0, length);
        if ((flags & ff2.TakeAddress) != 0)
            argument = "&" + argument;

        string suffix = "";
        string replacement = functionName + "(" + argument;
        if ((flags & ff2.SingleArgument) == 0)
        {
            replacement += ", ";
            suffix = ")";
        }
        else
            replacement += ")";

        replacement += suffix;
        ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(line, start, span.iEndIndex - start, replacement, replacement.Length));
        view.SetCaretPos(line, start + replacement.Length - suffix.Length);
    }
    /// <summary>
    /// Returns true when only whitespace precedes the caret on line br, and null otherwise or on
    /// error, never false.
    /// </summary>
    bool? IsLineBlankBeforeCaret(IVsTextView view)
    {
        try
        {
            string text;
            if (ErrorHandler.Succeeded(view.GetTextStream(br, 0, br, CaretColumn, out text)) && text.Trim() == "")
                return true;
        }
        catch
        {
        }
        return null;
    }
    /// <summary>
    /// When ShowTypeMatchingIcons is on, shows green for an exact type match and yellow for a
    /// compatible one. Prefix items have no icon.
    /// </summary>
    public override Image GetTypeIcon(int index)
    {
        if (index < PrefixItems.Length)
            return null;
        if (u.i2.Settings.CodeCompletion.ShowTypeMatchingIcons)
        {
            ff2 flags = Source.e[index - PrefixItems.Length].b;
            if ((flags & ff2.ExactTypeMatch) != 0)
                return CyraTec.Resources.green6;
            if ((flags & ff2.CompatibleTypeMatch) != 0)
                return CyraTec.Resources.yellow6;
        }
        return null;
    }


    protected override int GroupCount
    {
        get
        {
            return 2;
        }
    }

    /// <summary>
    /// Prefix items, qualified lookups and exact type matches form group 0, compatible matches
    /// group 1, and everything else group 2.
    /// </summary>
    protected override int GetGroup(int index)
    {
        if (index < PrefixItems.Length)
            return 0;
        ff2 flags = Source.e[index - PrefixItems.Length].b;
        if ((flags & (ff2.QualifiedLookup | ff2.ExactTypeMatch)) != 0)
            return 0;
        if ((flags & ff2.CompatibleTypeMatch) != 0)
            return 1;
        return 2;
    }

    public override int SuggestionTypeMask
    {
        get
        {
            return u.i2.SuggestionTypeMask;
        }
        set
        {
            u.i2.SuggestionTypeMask = value;
        }
    }
    /// <summary>
    /// Maps token kinds to image groups. Kinds not listed return -1 cast to ed.
    /// </summary>
    internal static ed MapKind(TokenKind kind)
    {
        switch (kind)
        {
            case TokenKind.Enum:
                return ed.e;
            case TokenKind.EnumConstant:
            case TokenKind.ScopedEnumConstant:
                return ed.m;
            case TokenKind.Class:
            case TokenKind.Struct:
                return ed.o;
            case TokenKind.Function:
            case TokenKind.Method:
            case TokenKind.Constructor:
            case TokenKind.Destructor:
            case TokenKind.FunctionTemplate:
            case TokenKind.MethodTemplate:
            case TokenKind.Operator:
            case TokenKind.ConversionOperator:
            case TokenKind.StaticMethod:
            case TokenKind.VirtualMethod:
                return ed.a;
            case TokenKind.Variable:
            case TokenKind.Parameter:
            case TokenKind.LocalVariable:
            case TokenKind.GlobalVariable:
            case TokenKind.StaticVariable:
            case TokenKind.TemplateParameter:
            case TokenKind.Label:
            case TokenKind.UsingDeclaration:
                return ed.t;
            case TokenKind.Typedef:
                return ed.p;
            case TokenKind.Namespace:
                return ed.c;
            case TokenKind.Field:
            case TokenKind.StaticField:
            case TokenKind.BitField:
            case TokenKind.Property:
            case TokenKind.Member:
                return ed.l;
            default:
                return (ed)(-1);
        }
    }
    /// <summary>
    /// Text starting with a digit, or a digit typed on empty text, commits immediately. Other cases
    /// defer to the base rule.
    /// </summary>
    public override bool? IsCommitChar(string text, int position, char commitChar)
    {
        if (!String.IsNullOrEmpty(text) && text[0] >= '0' && text[0] <= '9')
            return (true);
        if (String.IsNullOrEmpty(text) && commitChar >= '0' && commitChar <= '9')
            return (true);
        return base.IsCommitChar(text, position, commitChar);
    }

    /// <summary>
    /// When Source.d.d is PointerType, the accessor pair is b = "." and a = "-&gt;"; other types
    /// use the base accessor.
    /// </summary>
    public override or3 GetMemberAccessor()
    {
        if (Source.d.d == ni2.PointerType)
            return new or3 { b = ".", a = "->" };
        return base.GetMemberAccessor();
    }

    /// <summary>
    /// Keeps CaretColumn in step with edits, e.g. replacing "ab" with "abcd" moves it 2 to the
    /// right.
    /// </summary>
    public override void OnTextChanged(string oldText, string newText)
    {
        base.OnTextChanged(oldText, newText);
        CaretColumn += newText.Length - oldText.Length;
    }
    /// <summary>
    /// KindTable is built once, before any instance is created or any static member is used.
    /// </summary>
    static SymbolCompletionSource()
    {
        KindTable = BuildKindTable();
    }
}
