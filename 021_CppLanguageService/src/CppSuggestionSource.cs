/*
 * Builds the C/C++ member-completion list from a SnippetSuggestions result and handles committing
 * a chosen entry into the editor. MemberCompletionSource puts any synthetic entries from
 * _extraItems first, so each public method subtracts _extraItems.Length before indexing the
 * suggestions. Per-kind icon and commit data are read once, by reflection, into a static table
 * that GetImageIndex and GetKindDetails share. CommitSelection inserts text and then, in order,
 * may expand a snippet, add brackets or rewrite a call around the typed argument. The nested
 * SnippetMergingItemSource adds code-snippet shortcuts to the suggestions before it builds a
 * MemberCompletionSource.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;

using ZalmeZa;

internal partial class MemberCompletionSource : CompletionSourceBase
{
    /// <summary>
    /// Indexed by the numeric ItemKindCode value; a slot stays null when its enum field has no
    /// KindInfoAttribute.
    /// </summary>
    static readonly KindInfoAttribute[] _kindInfo;

    readonly SnippetSuggestions _suggestions;
    readonly DeclarationMode _mode;
    /// <summary>
    /// Maps a snippet shortcut to its expansion; GetDescription and CommitSelection check it before
    /// treating a name as a code symbol.
    /// </summary>
    readonly Dictionary<string, VsExpansion> _snippets;
    readonly ExpansionHandler _expansionHandler;
    readonly bool _smartCommit;
    readonly DateTime _snapshotTime;
    readonly bool _isGeneralContext;
    /// <summary>
    /// Never null: the constructor starts it as an empty array and may replace it with one entry,
    /// whose trailing "(" marks that a bracket follows on commit.
    /// </summary>
    string[] _extraItems;

    static MemberCompletionSource()
    {
        _kindInfo = BuildKindInfoTable();
    }

    static KindInfoAttribute GetKindInfo(ItemKindCode kind)
    {
        int index = (int)kind;
        // Codes outside the table give null rather than an exception, so callers fall back to
        // defaults.
        if (index < 0 || index >= _kindInfo.Length)
            return null;

        return _kindInfo[index];
    }

    static KindInfoAttribute[] BuildKindInfoTable()
    {
        // Holds 11 slots; an enum field whose value is 11 or more is skipped at the bounds check
        // below.
        KindInfoAttribute[] _ret = new KindInfoAttribute[11];

        // Enum members are public static fields, so this visits each ItemKindCode value along with
        // its attributes.
        foreach (System.Reflection.FieldInfo field in typeof(ItemKindCode).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
        {
            ItemKindCode val = (ItemKindCode)field.GetValue(null);
            object[] attrs = field.GetCustomAttributes(typeof(KindInfoAttribute), false);

            // Only the first KindInfoAttribute on a field is used; fields without one leave their
            // slot null.
            if (attrs == null || attrs.Length < 1 || !(attrs[0] is KindInfoAttribute))
                continue;

            int index = (int)val;
            if (index < _ret.Length)
                _ret[index] = attrs[0] as KindInfoAttribute;
        }

        return _ret;
    }

    protected override int GetKindCode(int index)
    {
        return (int)GetItemKind(index);
    }

    ItemKindCode GetItemKind(int index)
    {
        // Synthetic entries all share ItemKindCode.c, whatever their text.
        if (index < _extraItems.Length)
            return ItemKindCode.c;

        // For example, with one synthetic entry, combined index 5 reads suggestion 4. Element
        // types not listed below fall back to the same code as Variable.
        switch (_suggestions.g[index - _extraItems.Length].f)
        {
            case ElementType.Field:
                return ItemKindCode.m;
            case ElementType.Class:
                return ItemKindCode.j;
            case ElementType.Function:
            case ElementType.Method:
                return ItemKindCode.f;
            case ElementType.Macro:
                return ItemKindCode.a;
            case ElementType.Keyword:
                return ItemKindCode.d;
            case ElementType.Variable:
                return ItemKindCode.g;
            case ElementType.Typedef:
                return ItemKindCode.h;
            case ElementType.Enum:
                return ItemKindCode.b;
            case ElementType.EnumConstant:
                return ItemKindCode.l;
            case ElementType.FunctionTemplate:
            case ElementType.ClassTemplate:
                return ItemKindCode.i;
            default:
                return ItemKindCode.g;
        }
    }

    internal CompletionSession Context
    {
        get { return base.x; }
    }

    public MemberCompletionSource(CompletionSession session, SnippetSuggestions suggestions, int line, int column, DeclarationMode mode, DateTime snapshotTime,
        Dictionary<string, VsExpansion> snippets, ExpansionHandler expansionHandler, bool smartCommit) : base(session, line, column)
    {
        _suggestions = suggestions;
        _mode = mode;
        _extraItems = new string[0];
        _snippets = snippets;
        _expansionHandler = expansionHandler;
        _smartCommit = smartCommit;
        _snapshotTime = snapshotTime;

        // c1 is called only when _suggestions.n is set and session.l.p is below 10.
        if (_suggestions.n != null && session.l.p < 10)
            c1();

        SymbolContext context = suggestions.l;
        _isGeneralContext = context.e();

        // Chooses the synthetic entry from the mode: a call on the name in suggestions.l.f, a
        // "new" expression on it, a "defined" keyword, or the bare suggestions.l.b name. Other
        // modes, and empty names, keep the list empty.
        switch (mode)
        {
            case DeclarationMode.a:
                if (!string.IsNullOrEmpty(suggestions.l.f))
                    _extraItems = new string[] { suggestions.l.f + "(" };
                break;
            case DeclarationMode.b:
                // In mode b, the "new" form wins over the suggestions.l.b form when both names are
                // set.
                if (!string.IsNullOrEmpty(suggestions.l.f))
                    _extraItems = new string[] { "new " + suggestions.l.f + "(" };
                else if (!string.IsNullOrEmpty(suggestions.l.b))
                    _extraItems = new string[] { suggestions.l.b + "(" };
                break;
            case DeclarationMode.c:
                _extraItems = new string[] { "defined" };
                break;
            case DeclarationMode.f:
                if (!string.IsNullOrEmpty(suggestions.l.b))
                    _extraItems = new string[] { suggestions.l.b };
                break;
        }
    }

    public override int ItemCount
    {
        // The count covers both sources, so every index from 0 up to this count minus 1 is valid
        // for the other methods.
        get { return _suggestions.b() + _extraItems.Length; }
    }

    public override string GetDescription(int index, bool detailed, out string prefix, out string location, out EventHandler linkHandler)
    {
        // Synthetic entries never get a tooltip, and none are built while declaration tips are
        // off.
        if (!Context.l.y6.CodeCompletion.EnableDeclarationTips || index < _extraItems.Length)
        {
            prefix = null;
            location = null;
            linkHandler = null;
            return null;
        }

        index -= _extraItems.Length;
        string name = _suggestions.a(index);

        VsExpansion snippet;
        // A name that matches a snippet shortcut gets the snippet's description and no location or
        // link, even if a symbol has the same name.
        if (_snippets != null && _snippets.TryGetValue(name, out snippet))
        {
            prefix = null;
            location = null;
            linkHandler = null;
            return Context.l.f1(snippet);
        }

        using (Context.v.c_2("Building declaration description for {0}", new object[] { name }))
        {
            // Besides the text, the call returns the declaration, which gives the location and the
            // navigation target below.
            string description = Context.r5(o1, bf, _mode == DeclarationMode.b, _suggestions, index, detailed, out var declaration);

            // The length and line-count figures are only worked out when Context.v.h is set, so
            // the cost of splitting the text is paid only then.
            if (Context.v.h)
            {
                if (string.IsNullOrEmpty(description))
                    Context.v.e_2("Description for {0}: empty", new object[] { name });
                else
                    Context.v.e_2("Description for {0}: {1} characters, {2} lines", new object[] { name, description.Length, description.Split('\n').Length });
            }

            if (Context.l.y6.CodeCompletion.ParseStructuredCommentsInTooltips)
                description = uq.k(declaration) ?? description;

            prefix = "Declared: ";
            location = uq.f(declaration);
            // The lambda captures the declaration, so the link goes to where the symbol was
            // declared when the tooltip was built.
            linkHandler = (sender, e) => Context.l.g3(declaration.d, declaration.f, declaration.b);
            return description;
        }
    }

    public override int GetImageIndex(int index)
    {
        if (index < _extraItems.Length)
            return Context.l.m1(CompletionStatus.h);

        index -= _extraItems.Length;
        // Snippet-flagged entries take the snippet icon ahead of any access-based choice.
        if ((_suggestions.g[index].g & ItemFlags.Snippet) == ItemFlags.Snippet)
            return Context.l.m1(CompletionStatus.j);

        CompletionIconKind iconKind;
        switch (_suggestions.g[index].b)
        {
            case AccessModifier.Private:
                iconKind = CompletionIconKind.b;
                break;
            case AccessModifier.Protected:
                iconKind = CompletionIconKind.a;
                break;
            case AccessModifier.Public:
            default:
                iconKind = CompletionIconKind.f;
                break;
        }

        ItemKindCode kind = GetItemKind(index + _extraItems.Length);
        SymbolKind symbolKind = SymbolKind.h;
        KindInfoAttribute info = GetKindInfo(kind);
        if (info != null)
            symbolKind = info.Kind;

        // Icons come in blocks of six per symbol kind, and the access icon picks the slot in its
        // block. For example, a symbol kind of 3 with an icon kind of 2 gives image 20.
        return (int)symbolKind * 6 + (int)iconKind;
    }

    /// <summary>
    /// Gives the image index at offset 0 of the kind's six-slot block, which is the same layout
    /// GetImageIndex uses. An unknown code gives -1, null and '\0'.
    /// </summary>
    public static void GetKindDetails(int kindCode, out int imageIndex, out string iconName, out char commitChar)
    {
        KindInfoAttribute info = GetKindInfo((ItemKindCode)kindCode);

        if (info == null)
        {
            imageIndex = -1;
            iconName = null;
            commitChar = '\0';
            return;
        }

        imageIndex = (int)info.Kind * 6;
        iconName = info.IconName;
        commitChar = info.CommitChar;
    }

    public override string GetDisplayText(int index)
    {
        // An index of -1 stands for no selection and gives empty text rather than an out-of-range
        // read.
        if (index == -1)
            return "";

        // The trailing "(" is a commit marker, so it is cut from the shown text; CommitSelection
        // reads it from _extraItems directly.
        if (index < _extraItems.Length)
            return _extraItems[index].TrimEnd('(');

        index -= _extraItems.Length;
        return _suggestions.a(index);
    }

    protected override int CountLeadingUnderscores(int index)
    {
        if (index < _extraItems.Length)
            return base.CountLeadingUnderscores(index);

        ItemDescriptor item = _suggestions.g[index - _extraItems.Length];
        int count = 0;
        // Counts '_' characters in _suggestions.j from the entry's h position, stopping at its c
        // value, the same length GetNameLength reports, so the count never runs past the name.
        while (count < item.c && _suggestions.j[item.h + count] == '_')
            count++;

        return count;
    }

    public override string GetInsertionText(int index)
    {
        // Insertion text equals display text, so a synthetic call entry is inserted without "("
        // here; CommitSelection adds the bracket on its own.
        return GetDisplayText(index);
    }

    public override int GetNameLength(int index)
    {
        if (index < _extraItems.Length)
            return base.GetNameLength(index);

        return _suggestions.g[index - _extraItems.Length].c;
    }

    public override bool IsFilteredMember(int index)
    {
        if (index < _extraItems.Length)
            return false;

        index -= _extraItems.Length;
        // Entries flagged AlwaysShown are never filtered. In a general context, an entry needs
        // VisibleInContext to stay. Elsewhere, only entries flagged Inaccessible are dropped.
        if ((_suggestions.g[index].g & ItemFlags.AlwaysShown) != 0)
            return false;

        if (_isGeneralContext)
            return (_suggestions.g[index].g & ItemFlags.VisibleInContext) == 0;

        return (_suggestions.g[index].g & ItemFlags.Inaccessible) != 0;
    }

    public override bool IsTypeMember(int index)
    {
        if (index < _extraItems.Length)
            return false;

        index -= _extraItems.Length;
        // Either the static-member category or the Static flag alone marks an entry as a type
        // member.
        return _suggestions.g[index].e == ItemCategory.StaticMember || (_suggestions.g[index].g & ItemFlags.Static) != 0;
    }

    public int ComputeKindMask()
    {
        int mask = 0;
        // The loop shifts suggestion positions past the synthetic entries before passing them to
        // GetKindCode, which expects an index into the combined list.
        for (int i = 0; i < _suggestions.g.Length; i++)
            mask |= 1 << GetKindCode(i + _extraItems.Length);

        // The low bit stands for the synthetic entries whenever there are any.
        if (_extraItems.Length != 0)
            mask |= 1;

        return mask;
    }

    protected override bool ShouldFilterUnderscores
    {
        // Underscore filtering needs both a general context and the user setting.
        get { return _isGeneralContext && Context.l.y6.CodeCompletion.EnableUnderscoreFiltering; }
    }

    public override bool IsLegacyListGui
    {
        get { return Context.l.e3 == CppLanguageService.CppLanguageServiceSettings.SuggestionListGUIType.Legacy; }
    }

    public override int SortOrder
    {
        get { return 11; }
    }

    bool IsCommittableAsTyped(string text)
    {
        return Context.l.q5(text);
    }

    public override bool CommitSelection(IVsTextView view, string typedText, int index, int selectionState, char commitChar, out string committedText)
    {
        char bracket = '\0';
        // A Tab commit forces selectionState to 1, so the selection-state check below does not
        // reject it.
        if (commitChar == '\t')
            selectionState = 1;

        string text;

        // Branches run in this order: synthetic entry, typed text the language service accepts
        // as-is (not on Tab or Enter), typed text on a ':' commit at the start of a blank line,
        // and finally the selected suggestion.
        if (index >= 0 && index < _extraItems.Length)
        {
            text = _extraItems[index];
            if (text.EndsWith("("))
            {
                text = text.Substring(0, text.Length - 1);
                bracket = '(';
            }
        }
        else if (commitChar != '\t' && commitChar != '\r' && IsCommittableAsTyped(typedText))
        {
            text = typedText;
        }
        else if (commitChar == ':' && IsLineBlankBeforeCaret(view) == true)
        {
            text = typedText;
        }
        else
        {
            index -= _extraItems.Length;
            // Rejects a position outside the suggestions, or an unselected state, and leaves the
            // buffer as it was.
            if (index < 0 || index >= _suggestions.g.Length || selectionState == 0)
            {
                committedText = null;
                return false;
            }

            ItemDescriptor item = _suggestions.g[index];
            text = _suggestions.a(index);

            if (item.f == ElementType.Function || item.f == ElementType.FunctionTemplate || item.f == ElementType.Method)
            {
                // Function-like entries get "(" only when the setting asks for it. Template
                // brackets are checked only for other element types, so the FunctionTemplate test
                // below only matches if the earlier branch did not.
                if (Context.l.y6.CodeCompletion.InsertBracketsAfterFunctionCalls)
                    bracket = '(';
            }
            else if (base.j.y6.CodeCompletion.AutoInsertTemplateBrackets)
            {
                // "<" is not added when the user committed by typing '<', because that character
                // is already being entered.
                if ((item.f == ElementType.FunctionTemplate || item.f == ElementType.ClassTemplate) && commitChar != '<')
                    bracket = '<';
            }

            // Entries flagged FunctionTakingObject rewrite the text around the already-typed
            // argument and return early, skipping the snippet and bracket steps.
            if ((item.g & ItemFlags.FunctionTakingObject) != 0)
            {
                if (!_suggestions.f.a())
                    throw new Exception("Unable to commit matched C function");

                committedText = null;
                CommitFunctionWithFirstArgument(view, o1, _suggestions.f.c, _suggestions.f.d, text, item.g);
                return true;
            }
        }

        // A trailing space is added only for smart commit with a '\0', Tab or newline commit and
        // no bracket, so it cannot come between a name and its bracket.
        bool appendSpace = _smartCommit && (commitChar == '\0' || commitChar == '\t' || commitChar == '\n') && bracket == '\0';
        SourceCoordinates end = f(view, text, _smartCommit, appendSpace);
        committedText = text;

        if ((commitChar == '\t' || commitChar == '\r') && _snippets != null)
        {
            VsExpansion snippet;
            if (_snippets.TryGetValue(text, out snippet))
            {
                // The span covers just the committed word ending at the returned end point. For
                // example, "for" ending at offset 12 gives the span 9 to 12 on that line.
                _expansionHandler.g_2(snippet, new TextSpan
                {
                    iStartLine = end.Line,
                    iEndLine = end.Line,
                    iStartIndex = end.CharOffset - text.Length,
                    iEndIndex = end.CharOffset
                });

                // Unless an extra Tab is required, a Tab is typed for the user so the expansion
                // continues at once.
                if (!Context.l.y6.CodeCompletion.RequireExtraTabForSnippets)
                    f1(view, '\t');

                return true;
            }
        }

        try
        {
            if (bracket != '\0')
            {
                IVsTextLines buffer;
                ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));
                int lineLength;
                buffer.GetLengthOfLine(end.Line, out lineLength);
                string rest;
                ErrorHandler.ThrowOnFailure(buffer.GetLineText(end.Line, end.CharOffset, end.Line, lineLength, out rest));

                // An existing bracket right after the word, or after one space, is reused by
                // moving the caret past it, so a second bracket is not inserted.
                if (rest.Length >= 1 && rest[0] == bracket)
                    view.SetCaretPos(end.Line, end.CharOffset + 1);
                else if (rest.Length >= 2 && rest[0] == ' ' && rest[1] == bracket)
                    view.SetCaretPos(end.Line, end.CharOffset + 2);
                else
                {
                    if (Context.l.y6.CodeCompletion.InsertSpacesAfterFunctionCalls)
                        f1(view, ' ');

                    try
                    {
                        // Context.z6 stays true only while the bracket characters are typed, and
                        // the finally block resets it even if typing throws.
                        Context.z6 = true;
                        f1(view, bracket);
                        Context.n7(bracket);

                        int caretLine, caretColumn;
                        // For '<', the caret position after '<' is saved, '>' is typed and the
                        // caret is put back, leaving it between the pair.
                        if (bracket == '<' && ErrorHandler.Succeeded(view.GetCaretPos(out caretLine, out caretColumn)))
                        {
                            f1(view, '>');
                            view.SetCaretPos(caretLine, caretColumn);
                        }
                    }
                    finally
                    {
                        Context.z6 = false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Bracket failures are logged and the commit still counts as done, because the text
            // was already inserted.
            Context.v.a_2(ex, "while trying to suggest a function/method call");
        }

        return true;
    }

    void CommitFunctionWithFirstArgument(IVsTextView view, int line, int start, int length, string functionName, ItemFlags flags)
    {
        // The word span must lie on the given line and reach at least start plus length; otherwise
        // the method throws, and CommitSelection's caller gets the exception.
        TextSpan span = CompletionSourceBase.a1(view, -1, -1);
        if (span.iEndLine != span.iStartLine || span.iEndLine != line)
            throw new Exception(string.Format("Unexpected multi-line span ({0}..{1}/{2})", span.iStartLine, span.iEndLine, line));

        if (span.iEndIndex < start + length)
            throw new Exception(string.Format("Unexpected word span ({0}..{1}/{2} +{3})", span.iStartIndex, span.iEndIndex, start, length));

        string text;
        ErrorHandler.ThrowOnFailure(view.GetTextStream(line, start, line, span.iEndIndex, out text));

        // The first length characters from start become the argument, and a '&' is added in front
        // when the entry passes by address.
        string argument = text.Substring(0, length);
        if ((flags & ItemFlags.PassByAddress) != 0)
            argument = "&" + argument;

        string suffix = "";
        string replacement = functionName + "(" + argument;
        // For example, "free" with argument "p" and SingleArgument gives "free(p)" with the caret
        // at the end. Without that flag, "strcpy" with "dst" gives "strcpy(dst, )" with the caret
        // before ")".
        if ((flags & ItemFlags.SingleArgument) == 0)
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

    bool? IsLineBlankBeforeCaret(IVsTextView view)
    {
        try
        {
            string text;
            // Reads line o1 from column 0 to bf; any failure, exception or non-blank text gives
            // null, never false.
            if (ErrorHandler.Succeeded(view.GetTextStream(o1, 0, o1, bf, out text)) && text.Trim() == "")
                return true;
        }
        catch
        {
        }

        return null;
    }

    public override System.Drawing.Image GetIcon(int index)
    {
        if (index < _extraItems.Length)
            return null;

        if (Context.l.y6.CodeCompletion.ShowTypeMatchingIcons)
        {
            ItemFlags flags = _suggestions.g[index - _extraItems.Length].g;
            // An exact type match takes priority over a partial one when both flags are set.
            if ((flags & ItemFlags.ExactTypeMatch) != 0)
                return CyraTec.Resources.green6;
            if ((flags & ItemFlags.PartialTypeMatch) != 0)
                return CyraTec.Resources.yellow6;
        }

        return null;
    }

    protected override int SuggestionCategory
    {
        get { return 2; }
    }

    protected override int GetAccessRank(int index)
    {
        if (index < _extraItems.Length)
            return 0;

        ItemFlags flags = _suggestions.g[index - _extraItems.Length].g;
        // Rank 0 goes to synthetic, exact-match and always-shown entries, 1 to partial matches,
        // and 2 to everything else.
        if ((flags & (ItemFlags.ExactTypeMatch | ItemFlags.AlwaysShown)) != 0)
            return 0;
        if ((flags & ItemFlags.PartialTypeMatch) != 0)
            return 1;

        return 2;
    }

    public override int DisplayLimit
    {
        get { return Context.l.n4; }
        // The value lives on Context.l, so a change made here is seen by anything else reading
        // that same n4.
        set { Context.l.n4 = value; }
    }

    internal static SymbolKind MapTokenToSymbolKind(TokenKind kind)
    {
        switch (kind)
        {
            case TokenKind.Macro:
                return SymbolKind.k;
            case TokenKind.Namespace:
            case TokenKind.NamespaceAlias:
                return SymbolKind.w;
            case TokenKind.Keyword:
            case TokenKind.PrimitiveType:
                return SymbolKind.u;
            case TokenKind.Class:
            case TokenKind.Struct:
            case TokenKind.Union:
            case TokenKind.Enum:
            case TokenKind.Typedef:
            case TokenKind.ClassTemplate:
            case TokenKind.TypeAlias:
            case TokenKind.TemplateParameter:
            case TokenKind.Concept:
            case TokenKind.ClassTemplateSpecialization:
                return SymbolKind.a1;
            case TokenKind.Field:
            case TokenKind.Variable:
            case TokenKind.Parameter:
            case TokenKind.LocalVariable:
            case TokenKind.StaticField:
            case TokenKind.GlobalVariable:
            case TokenKind.StaticVariable:
            case TokenKind.NonTypeTemplateParameter:
                return SymbolKind.h;
            case TokenKind.EnumConstant:
                return SymbolKind.r;
            case TokenKind.Label:
                return SymbolKind.b;
            case TokenKind.Function:
            case TokenKind.Method:
            case TokenKind.Constructor:
            case TokenKind.Destructor:
            case TokenKind.FunctionTemplate:
                return SymbolKind.f;
            default:
                // Token kinds not listed give -1 cast to SymbolKind, which matches no named
                // member.
                return (SymbolKind)(-1);
        }
    }

    public override bool? IsDigitCommitAllowed(string text, int index, char ch)
    {
        // Digit commits are allowed when the typed text starts with a digit, or when nothing is
        // typed yet and a digit is being entered.
        if (!string.IsNullOrEmpty(text) && text[0] >= '0' && text[0] <= '9')
            return true;

        if (string.IsNullOrEmpty(text) && ch >= '0' && ch <= '9')
            return true;

        return base.IsDigitCommitAllowed(text, index, ch);
    }

    public override MemberAccessOperators GetMemberOperators()
    {
        // Only C sources get this fixed "." and "->" pair; other languages use the base operators.
        if (_suggestions.l.a == LanguageKind.C)
            return new MemberAccessOperators { b = ".", a = "->" };

        return base.GetMemberOperators();
    }

    public override void OnTextEdited(string oldText, string newText)
    {
        base.OnTextEdited(oldText, newText);
        // bf moves by the change in length. For example, replacing "ab" with "abcd" adds 2.
        bf += newText.Length - oldText.Length;
    }

    /// <summary>
    /// Holds the per-kind icon name, symbol kind and commit character that BuildKindInfoTable reads
    /// from ItemKindCode fields.
    /// </summary>
    private class KindInfoAttribute : Attribute
    {
        public KindInfoAttribute(string iconName, SymbolKind kind, char commitChar)
        {
            IconName = iconName;
            Kind = kind;
            CommitChar = commitChar;
        }

        public readonly SymbolKind Kind;
        public readonly string IconName;
        public readonly char CommitChar;
    }
}

internal partial class CompletionSourceProvider : SourceFactoryBase, ISourceProvider
{
    private class SnippetMergingItemSource : DeclarationItemBase, ICompletionSource
    {
        readonly SnippetSuggestions _suggestions;
        readonly MemberCompletionSource.DeclarationMode _mode;
        readonly DateTime _snapshotTime;
        readonly bool _smartCommit;

        public SnippetMergingItemSource(CompletionSession session, SnippetSuggestions suggestions, int line, int column, MemberCompletionSource.DeclarationMode mode,
            DateTime snapshotTime, bool smartCommit) : base(session, line, column)
        {
            _suggestions = suggestions;
            _mode = mode;
            _snapshotTime = snapshotTime;
            _smartCommit = smartCommit;
        }

        public yf CreateCompletionSource(IVsTextView view, int line, int column, ExpansionHandler expansionHandler)
        {
            // Without suggestions no source is built, and callers get null.
            if (_suggestions is null)
                return null;

            SnippetSuggestions suggestions = _suggestions;
            // Always passed on, even empty, so MemberCompletionSource gets a non-null map whenever
            // it comes from here.
            Dictionary<string, VsExpansion> snippets = new Dictionary<string, VsExpansion>();

            if (cf.l.y6.CodeCompletion.EnableCodeSnippets)
            {
                SymbolContext context = _suggestions.l;
                // Snippets are merged only when the setting is on and suggestions.l.e() holds.
                if (context.e())
                {
                    try
                    {
                        using (cf.v.c_2("Merging code snippets into suggestion list", new object[0]))
                        {
                            IEnumerable<VsExpansion> allSnippets = cf.l.n3();
                            List<string> shortcuts = new List<string>();

                            if (allSnippets != null)
                            {
                                foreach (VsExpansion snippet in allSnippets)
                                {
                                    // Shortcuts that are null or start with "#" are skipped. If
                                    // two snippets share a shortcut, the later one wins in the
                                    // map, but both copies stay in the list.
                                    if (snippet.shortcut != null && !snippet.shortcut.StartsWith("#"))
                                    {
                                        shortcuts.Add(snippet.shortcut);
                                        snippets[snippet.shortcut] = snippet;
                                    }
                                }
                            }

                            if (shortcuts.Count > 0)
                                suggestions = new SnippetSuggestions(suggestions, shortcuts);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure, the error is logged and the unmerged suggestions are used,
                        // but any shortcuts already added to the map stay there.
                        cf.v.a_2(ex, "while trying to merge code snippets with code suggestions");
                    }
                }
            }

            return new MemberCompletionSource(cf, suggestions, cg, ch, _mode, _snapshotTime, snippets, expansionHandler, _smartCommit);
        }
    }
}
