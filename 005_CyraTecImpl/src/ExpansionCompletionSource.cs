/*
 * Supplies completion-list entries built from a completion result set, with an optional short list
 * of synthetic declaration keywords placed ahead of the result items. Every per-index query first
 * checks whether the index falls inside that keyword prefix. If it does not, the query subtracts
 * the prefix length to reach the matching result item, so the keyword array and the result items
 * share one index space. A static table, filled once by reflection over ItemKind fields that carry
 * KindAttribute, maps item kinds to icon groups and type names. Committing inserts the chosen
 * name, may expand a snippet, and may add or skip past an opening bracket.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using ZalmeZa;

partial class ExpansionCompletionSource : GenericAsyncSuggestionsSource
{
    /// <summary>
    /// Attaches a display type name and an icon group to an ItemKind enum field; it is read only
    /// through reflection in ReadTypeDescriptons.
    /// </summary>
    private class KindAttribute : Attribute
    {
        public KindAttribute(string aTypeName, IconGroup aThemeColor)
        {
            m_TypeName = aTypeName;
            m_ThemeColorIndex = aThemeColor;
        }

        internal string m_TypeName;
        internal IconGroup m_ThemeColorIndex;
    };

    /// <summary>
    /// Gives null for kind values outside the table and for kinds whose field had no KindAttribute,
    /// so callers must handle null; for example, a value of -1 or 11 yields null.
    /// </summary>
    private static KindAttribute GetAttributeFromType(ItemKind aType)
    {
        int at = (int)aType;
        if (at < 0 || at >= m_TypeDescriptions.Length)
            return null;
        return m_TypeDescriptions[at];
    }

    /// <summary>
    /// Runs once before the type is first used, so m_TypeDescriptions is filled before any instance
    /// or static lookup reads it.
    /// </summary>
    static ExpansionCompletionSource()
    {
        m_TypeDescriptions = ReadTypeDescriptons();
    }

    private static KindAttribute[] ReadTypeDescriptons()
    {
        // The fixed size of 11 matches CompletionKindCount; enum values of 11 or more are dropped
        // by the bounds check below and later read back as null.
        KindAttribute[] ret = new KindAttribute[11];

        foreach (FieldInfo fi in typeof(ItemKind).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            ItemKind ft = (ItemKind)fi.GetValue(null);
            // Only the first KindAttribute on each field is used, and inherited attributes are not
            // searched.
            object[] atts = fi.GetCustomAttributes(typeof(KindAttribute), false);
            if (atts != null && atts.Length >= 1)
            {
                KindAttribute a = atts[0] as KindAttribute;
                if (a != null)
                {
                    int i = (int)ft;
                    if (i < ret.Length)
                        ret[i] = a;
                }
            }
        }

        return ret;
    }

    /// <summary>
    /// Reports the item kind as an int; ComputeTypeMask uses this value as a bit position.
    /// </summary>
    protected override int GetItemKindValue(int index)
    {
        return (int)SelectTokenType(index);
    }

    /// <summary>
    /// The index is in the combined space. For example, with one declaration keyword, index 0 is
    /// Declaration and index 3 reads result item 2. Cursor kinds not listed fall back to Variable.
    /// </summary>
    private ItemKind SelectTokenType(int index)
    {
        if (index < m_DeclarationKeywords.Length)
            return ItemKind.Declaration;

        switch (m_Results.Items[index - m_DeclarationKeywords.Length].Kind)
        {
            case CursorKind.Field:
                return ItemKind.Field;
            case CursorKind.Class:
                return ItemKind.Class;
            case CursorKind.Function:
            case CursorKind.Method:
                return ItemKind.Function;
            case CursorKind.MacroDefinition:
                return ItemKind.Macro;
            case CursorKind.Keyword:
                return ItemKind.Keyword;
            case CursorKind.Variable:
                return ItemKind.Variable;
            case CursorKind.Typedef:
                return ItemKind.Typedef;
            case CursorKind.Enum:
                return ItemKind.Enum;
            case CursorKind.EnumConstant:
                return ItemKind.EnumConstant;
            case CursorKind.FunctionTemplate:
            case CursorKind.ClassTemplate:
                return ItemKind.Template;
            default:
                return ItemKind.Variable;
        }
    }

    internal LanguageServiceHost Owner
    {
        get
        {
            return m_Owner;
        }
    }

    /// <summary>
    /// Declaration keywords start empty and are filled only for three suggestion types; a keyword,
    /// when present, takes index 0 in every per-index method.
    /// </summary>
    public ExpansionCompletionSource(LanguageServiceHost aOwner, CompletionResults aResults, int aLine, int aCharOffset, SuggestionTypes aType, DateTime aBuildTime, Dictionary<string, VsExpansion> aSnippets, CppExpansionSession aExpansionSession, bool aCompletionCommittedRecoveryMode)
        : base(aOwner, aLine, aCharOffset)
    {
        m_Results = aResults;
        m_SuggestionsType = aType;
        m_DeclarationKeywords = new string[0];
        m_Snippets = aSnippets;
        m_ExpansionSession = aExpansionSession;
        m_CompletionCommittedRecoveryMode = aCompletionCommittedRecoveryMode;
        m_BuildTime = aBuildTime;

        // Tokens are built only when raw items exist and the package feature level is below 10.
        if (m_Results.RawItems != null && aOwner.Package.FeatureLevel < 10)
            BuildTokens();

        CompletionContext context = aResults.Context;
        m_HaveUnderscorePrefix = context.HasUnderscorePrefix();

        // For example, ConstructorCall with expected type Foo gives the single keyword "Foo(",
        // which is shown as "Foo" and committed as "Foo" followed by a bracket.
        switch (aType)
        {
            case SuggestionTypes.ConstructorCall:
                if (!string.IsNullOrEmpty(aResults.Context.ExpectedTypeName))
                    m_DeclarationKeywords = new string[] { aResults.Context.ExpectedTypeName + "(" };
                break;
            case SuggestionTypes.NewImplementation:
                // The expected type name takes precedence over the expected function name when
                // both are present.
                if (!string.IsNullOrEmpty(aResults.Context.ExpectedTypeName))
                    m_DeclarationKeywords = new string[] { "new " + aResults.Context.ExpectedTypeName + "(" };
                else if (!string.IsNullOrEmpty(aResults.Context.ExpectedFunctionName))
                    m_DeclarationKeywords = new string[] { aResults.Context.ExpectedFunctionName + "(" };
                break;
            case SuggestionTypes.PreprocessorExpression:
                m_DeclarationKeywords = new string[] { "defined" };
                break;
        }
    }

    public override int ItemCount
    {
        get
        {
            // The count is the result items plus the keywords; the per-index methods below rely on
            // the keywords coming first.
            return m_Results.GetCount() + m_DeclarationKeywords.Length;
        }
    }

    /// <summary>
    /// Returns null, with all outputs null, when declaration tips are off or the index is a
    /// synthetic keyword. A matching snippet's tooltip wins over the IntelliSense description.
    /// Otherwise the owner builds a brief description, which structured comment text can replace.
    /// </summary>
    public override string GetDeclarationInfo(int aIndex, bool aNewImplementation, out string aDescriptionType, out string aFullDocumentationLink, out EventHandler aOpenDocumentationLinkDelegate)
    {
        aDescriptionType = null;
        aFullDocumentationLink = null;
        aOpenDocumentationLinkDelegate = null;

        if (!m_Owner.Package.Settings.CodeCompletion.EnableDeclarationTips)
            return null;

        if (aIndex < m_DeclarationKeywords.Length)
            return null;

        // From here aIndex is a result-item index, and GetDeclarationBriefDescription receives
        // that index rather than the combined one.
        aIndex -= m_DeclarationKeywords.Length;

        string name = m_Results.GetName(aIndex);

        VsExpansion expansion;
        if (m_Snippets != null && m_Snippets.TryGetValue(name, out expansion))
        {
            aDescriptionType = null;
            aOpenDocumentationLinkDelegate = null;
            aFullDocumentationLink = null;
            return m_Owner.Package.ExpansionToolTipText(expansion);
        }

        string briefIntelliSenseDescription = null;

        using (m_Owner.Logger.ProfileBlock("Building declaration description for {0}", name))
        {
            DeclarationLocation declaration;
            briefIntelliSenseDescription = m_Owner.GetDeclarationBriefDescription(m_CurrentLine, m_CurrentCharOffset, m_SuggestionsType == SuggestionTypes.NewImplementation, m_Results, aIndex, aNewImplementation, out declaration);
            // The line count is the number of '\n'-separated pieces, so "a\nb" is logged as 2
            // lines.
            if (!m_Owner.Logger.DumpMode)
            {
                if (string.IsNullOrEmpty(briefIntelliSenseDescription))
                    m_Owner.Logger.Log("Description for {0}: empty", name);
                else
                    m_Owner.Logger.Log("Description for {0}: {1} characters, {2} lines", name, briefIntelliSenseDescription.Length, briefIntelliSenseDescription.Split(new char[] { '\n' }).Length);
            }
            if (m_Owner.Package.Settings.CodeCompletion.ParseStructuredCommentsInTooltips)
                briefIntelliSenseDescription = DeclarationInfo.GetStructuredCommentText(declaration) ?? briefIntelliSenseDescription;

            aDescriptionType = "Declared: ";
            aFullDocumentationLink = DeclarationInfo.GetNavigationLink(declaration);
            // The lambda captures the declaration found in this call, so the link opens that file,
            // line and column.
            aOpenDocumentationLinkDelegate = new EventHandler((sender, e) => m_Owner.Package.OpenDeclaration(declaration.File, declaration.Line, declaration.Column));
        }

        return briefIntelliSenseDescription;
    }

    /// <summary>
    /// Keywords and keyword-flagged items get fixed images; other items get a slot computed from
    /// icon group and scope.
    /// </summary>
    public override int GetItemImageIndex(int index)
    {
        if (index < m_DeclarationKeywords.Length)
            return m_Owner.Package.GetImageIndex(IntelliSense.Images.Declaration);

        index -= m_DeclarationKeywords.Length;

        if ((m_Results.Items[index].Flags & ItemFlags.Keyword) == ItemFlags.Keyword)
            return m_Owner.Package.GetImageIndex(IntelliSense.Images.KeywordSuggestion);

        SymbolScope theType = m_Results.Items[index].Scope;
        IconModifier currentModifier;
        switch(theType)
        {
            case SymbolScope.Local:
                currentModifier = IconModifier.Local;
                break;     
            case SymbolScope.Global:
                currentModifier = IconModifier.Global;
                break;
            case SymbolScope.Default:
            default:
                currentModifier = IconModifier.Normal;
                break;
        }


        // Adds the prefix length back because SelectTokenType expects a combined index.
        ItemKind ts = SelectTokenType(index + m_DeclarationKeywords.Length);
        IconGroup themeType = IconGroup.Variable;
        KindAttribute att = GetAttributeFromType(ts);
        if (att != null)
            themeType = att.m_ThemeColorIndex;

        // Each icon group owns a block of six image slots, and the scope modifier picks one slot
        // in that block; a group value of 2 with modifier value 1 would give slot 13.
        return ((int)themeType) * 6 + (int)currentModifier;
    }

    /// <summary>
    /// Exposes the kind table to static callers. The colour index is the first slot of the group's
    /// six-slot block, or -1 with a null name when the kind has no entry.
    /// </summary>
    public static void LookupKindInfo(int aType, out int aColorIndex, out string aTypeName)
    {
        KindAttribute att = GetAttributeFromType((ItemKind)aType);
        if (att == null)
        {
            aColorIndex = -1;
            aTypeName = null;
            return;
        }

        aColorIndex = ((int)att.m_ThemeColorIndex) * 6;
        aTypeName = att.m_TypeName;
    }

    public override string GetItemName(int index)
    {
        // An index of -1 yields an empty name instead of indexing an array.
        if (index == -1)
            return "";
        // Strips the trailing "(" for display, so "new Foo(" is shown as "new Foo".
        if (index < m_DeclarationKeywords.Length)
            return m_DeclarationKeywords[index].TrimEnd(new char[] { '(' });

        index -= m_DeclarationKeywords.Length;
        return m_Results.GetName(index);
    }

    /// <summary>
    /// Counts underscores directly in the shared result text from the item's start offset, bounded
    /// by the item length; "__x" gives 2, and a name made only of underscores gives its full
    /// length.
    /// </summary>
    protected override int CountLeadingUnderscores(int index)
    {
        if (index < m_DeclarationKeywords.Length)
            return base.CountLeadingUnderscores(index);

        CompletionItem ti = m_Results.Items[index - m_DeclarationKeywords.Length];
        int i = 0;
        for (; i < ti.Length; i++)
            if (m_Results.Text[ti.Start + i] != '_')
                break;
        return i;
    }

    public override string GetItemSortText(int index)
    {
        return GetItemName(index);
    }

    public override int GetItemPriority(int index)
    {
        if (index < m_DeclarationKeywords.Length)
            return base.GetItemPriority(index);
        // Priority is the item's name length, so shorter names get smaller values.
        return m_Results.Items[index - m_DeclarationKeywords.Length].Length;
    }

    /// <summary>
    /// Keywords are never committable here, and hidden items are rejected. After a typed underscore
    /// prefix, any item without the LeadingUnderscore flag qualifies whatever its Selectable flag.
    /// Otherwise the Selectable flag decides.
    /// </summary>
    public override bool CanCommitItem(int index)
    {
        if (index < m_DeclarationKeywords.Length)
            return false;

        index -= m_DeclarationKeywords.Length;

        if ((m_Results.Items[index].Flags & ItemFlags.Hidden) != 0)
            return false;

        if (m_HaveUnderscorePrefix)
            return (m_Results.Items[index].Flags & ItemFlags.LeadingUnderscore) == 0;

        return (m_Results.Items[index].Flags & ItemFlags.Selectable) != 0;
    }

    public override bool IsFunctionItem(int i)
    {
        if (i < m_DeclarationKeywords.Length)
            return false;

        i -= m_DeclarationKeywords.Length;

        // An item counts as a function either by category or by the Callable flag.
        return m_Results.Items[i].Category == ItemCategory.Function || (m_Results.Items[i].Flags & ItemFlags.Callable) != 0;
    }

    /// <summary>
    /// Builds a bit mask of the kinds present: each item sets the bit at its kind value, and bit 0
    /// is set when keywords exist. For example, items of kinds 2 and 5 plus one keyword give 4 | 32
    /// | 1 = 37.
    /// </summary>
    public int ComputeTypeMask()
    {
        int ret = 0;

        for (int i = 0; i < m_Results.Items.Length; i++)
            ret |= (1 << GetItemKindValue(i + m_DeclarationKeywords.Length));

        if (m_DeclarationKeywords.Length != 0)
            ret |= 1;

        return ret;
    }

    protected override bool UnderscoreFilteringEnabled
    {
        get
        {
            // Filtering needs both a typed underscore prefix and the setting to be on.
            return m_HaveUnderscorePrefix && m_Owner.Package.Settings.CodeCompletion.EnableUnderscoreFiltering;
        }
    }

    public override bool SmartSuggestionsEnabled
    {
        get
        {
            return m_Owner.Package.Settings.CodeCompletion.EnableSmartSuggestionUI;
        }
    }

    public override int CompletionKindCount
    {
        get
        {
            // Matches the size of the kind table built in ReadTypeDescriptons.
            return 11;
        }
    }

    private bool IsIdentifierCharacter(string aText)
    {
        return m_Owner.Package.IsIdentifierCharacter(aText);
    }

    /// <summary>
    /// Picks the text to insert by one of three paths. A synthetic keyword is inserted with its "("
    /// split off as the bracket. The typed menu text is used when the commit char is not tab or
    /// enter and the text is identifier characters, or when ':' is typed on a line that is blank
    /// before the caret. Otherwise the selected result item's name is used, with a bracket chosen
    /// by kind and settings. The method then inserts the text, tries a snippet, and finally handles
    /// the bracket.
    /// </summary>
    public override bool CommitItem(IVsTextView aView, string aMenuText, int aSelectedIndex, int aAttributes, char aCommitChar, out string aCommittedString)
    {
        char bracket = '\0';

        // Tab forces the attributes to 1, so the result-item path does not reject the commit at
        // its aAttributes == 0 check.
        if (aCommitChar == '\t')
            aAttributes = 1;

        string insertName;

        if (aSelectedIndex >= 0 && aSelectedIndex < m_DeclarationKeywords.Length)
        {
            insertName = m_DeclarationKeywords[aSelectedIndex];
            if (insertName.EndsWith("("))
            {
                insertName = insertName.Substring(0, insertName.Length - 1);
                bracket = '(';
            }
            else
                bracket = '\0';
        }
        else if ((aCommitChar != '\t' && aCommitChar != '\r' && IsIdentifierCharacter(aMenuText)) || (aCommitChar == ':' && IsEmptyLine(aView) == true))
        {
            // In this path the bracket stays '\0', so no bracket is added after the typed text.
            insertName = aMenuText;
        }
        else
        {
            // An out-of-range index or zero attributes returns false with a null committed string,
            // and nothing is inserted.
            aSelectedIndex -= m_DeclarationKeywords.Length;
            if (aSelectedIndex < 0 || aSelectedIndex >= m_Results.Items.Length || (aAttributes == 0))
            {
                aCommittedString = null;
                return false;
            }

            CompletionItem ti = m_Results.Items[aSelectedIndex];
            insertName = m_Results.GetName(aSelectedIndex);
            if (ti.Kind == CursorKind.Function || ti.Kind == CursorKind.FunctionTemplate || ti.Kind == CursorKind.Method)
            {
                if (m_Owner.Package.Settings.CodeCompletion.InsertBracketsAfterFunctionCalls)
                    bracket = '(';
            }
            else
            {
                // Template kinds get '<' when the setting is on, unless the user committed with
                // '<' themselves.
                if (Package.Settings.CodeCompletion.AutoInsertTemplateBrackets)
                    if (ti.Kind == CursorKind.FunctionTemplate || ti.Kind == CursorKind.ClassTemplate)
                        if (aCommitChar != '<')
                            bracket = '<';
            }
        }

        // The last argument is true only in recovery mode, when the commit char is not a space and
        // no bracket will follow. The returned coordinates mark the end of the inserted name and
        // are used for the snippet span and for bracket probing.
        SourceCoordinates probeOffset = InsertCompletionText(aView, insertName, m_CompletionCommittedRecoveryMode, m_CompletionCommittedRecoveryMode && aCommitChar != ' ' && bracket == '\0');

        aCommittedString = insertName;

        // A snippet expands on tab, or on enter when snippets exist. The span covers the name just
        // inserted: a name "for" ending at offset 12 spans offsets 9 to 12. A match returns early
        // and skips the bracket step.
        if (aCommitChar == '\t' || (aCommitChar == '\r' && m_Snippets != null))
        {
            VsExpansion expansion;
            if (m_Snippets != null)
                if (m_Snippets.TryGetValue(insertName, out expansion))
                {
                    m_ExpansionSession.InsertExpansion(expansion, new TextSpan() { iStartLine = probeOffset.Line, iEndLine = probeOffset.Line, iStartIndex = probeOffset.CharOffset - insertName.Length, iEndIndex = probeOffset.CharOffset });
                    // Adds the tab right away unless the settings require the user to press tab a
                    // second time.
                    if (!m_Owner.Package.Settings.CodeCompletion.RequireExtraTabForSnippets)
                        InsertText(aView, '\t');
                    return true;
                }

        }



        // Failures while handling the bracket are logged, and the commit still returns true.
        try
        {

            if (bracket != '\0')
            {
                IVsTextLines buff;
                ErrorHandler.ThrowOnFailure(aView.GetBuffer(out buff));

                int l;
                buff.GetLengthOfLine(probeOffset.Line, out l);

                string lText;
                ErrorHandler.ThrowOnFailure(buff.GetLineText(probeOffset.Line, probeOffset.CharOffset, probeOffset.Line, l, out lText));
                // Reads from the end of the name to the end of the line. If the bracket already
                // follows, directly or after one space, the caret moves past it instead of a
                // second bracket being inserted: "foo|(" moves by 1 and "foo| (" moves by 2.
                if (lText.Length >= 1 && lText[0] == bracket)
                    aView.SetCaretPos(probeOffset.Line, probeOffset.CharOffset + 1);
                else if (lText.Length >= 2 && lText[0] == ' ' && lText[1] == bracket)
                    aView.SetCaretPos(probeOffset.Line, probeOffset.CharOffset + 2);
                else
                {
                    if (m_Owner.Package.Settings.CodeCompletion.InsertSpacesAfterFunctionCalls)
                        InsertText(aView, ' ');

                    try
                    {
                        // Parameter completion is suppressed while the bracket is typed, and the
                        // finally block resets the flag even if insertion throws.
                        m_Owner.PreventParameterCompletion = true;
                        InsertText(aView, bracket);
                        m_Owner.CompletionShowDataTip(bracket);
                        int line, charOffset;
                        // For '<', a closing '>' is inserted and the caret is put back between the
                        // two brackets.
                        if (bracket == '<' && ErrorHandler.Succeeded(aView.GetCaretPos(out line, out charOffset)))
                        {
                            InsertText(aView, '>');
                            aView.SetCaretPos(line, charOffset);
                        }
                    }
                    finally
                    {
                        m_Owner.PreventParameterCompletion = false;
                    }
                }
            }
        }
        catch (Exception e)
        {
            m_Owner.Logger.Aborting(e, "while trying to suggest a function/method call");
        }

        return true;
    }

    /// <summary>
    /// Returns true only when the current line, from its start to the stored caret offset, is blank
    /// after trimming; every other outcome, including failures, returns null, never false.
    /// </summary>
    private Nullable<bool> IsEmptyLine(IVsTextView aView)
    {
        try
        {
            string txt;
            // Uses the line and offset stored in this source, not the view's live caret.
            if (ErrorHandler.Succeeded(aView.GetTextStream(m_CurrentLine, 0, m_CurrentLine, m_CurrentCharOffset, out txt)))
                if (txt.Trim() == "")
                    return true;
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Keywords get no icon. When the setting is on, a full type match is checked before a partial
    /// one.
    /// </summary>
    public override Image GetTypeIcon(int index)
    {
        if (index < m_DeclarationKeywords.Length)
            return null;

        if (m_Owner.Package.Settings.CodeCompletion.ShowTypeMatchingIcons)
        {
            ItemFlags flags = m_Results.Items[index - m_DeclarationKeywords.Length].Flags;
            if ((flags & ItemFlags.MatchesType) != 0)
                return CppLanguageService.Properties.Resources.green6;
            if ((flags & ItemFlags.MatchesTypePartially) != 0)
                return CppLanguageService.Properties.Resources.yellow6;
        }

        return null;
    }

    protected override int SortOrder
    {
        get
        {
            return 2;
        }
    }

    /// <summary>
    /// Returns 0 for keywords, exact type matches and hidden items, 1 for partial type matches, and
    /// 2 for everything else.
    /// </summary>
    protected override int GetAccessLevel(int aIndex)
    {
        if (aIndex < m_DeclarationKeywords.Length)
            return 0;

        ItemFlags flags = m_Results.Items[aIndex - m_DeclarationKeywords.Length].Flags;
        if ((flags & (ItemFlags.MatchesType | ItemFlags.Hidden)) != 0)
            return 0;
        if ((flags & ItemFlags.MatchesTypePartially) != 0)
            return 1;

        return 2;
    }

    /// <summary>
    /// Reads and writes the shared preference, so a change lasts beyond this instance.
    /// </summary>
    public override int DefaultTypeMask
    {
        get
        {
            return m_Owner.Package.Settings.CodeCompletion.Preferences.DefaultTypeMask;
        }
        set
        {
            m_Owner.Package.Settings.CodeCompletion.Preferences.DefaultTypeMask = value;
        }
    }

    /// <summary>
    /// Kinds not listed map to IconGroup.None.
    /// </summary>
    internal static IconGroup MapKindToType(SymbolKind aKind)
    {
        switch (aKind)
        {
            case SymbolKind.Macro:
                return IconGroup.Macro;
            case SymbolKind.Namespace:
            case SymbolKind.NamespaceAlias:
                return IconGroup.Namespace;
            case SymbolKind.Class:
            case SymbolKind.Struct:
                return IconGroup.Class;
            case SymbolKind.Function:
            case SymbolKind.Method:
            case SymbolKind.Constructor:
            case SymbolKind.Destructor:
            case SymbolKind.Operator:
            case SymbolKind.StaticMethod:
            case SymbolKind.ConversionOperator:
            case SymbolKind.VirtualMethod:
            case SymbolKind.Lambda:
            case SymbolKind.FunctionPointer:
                return IconGroup.Function;
            case SymbolKind.Variable:
            case SymbolKind.Field:
            case SymbolKind.Parameter:
            case SymbolKind.StaticField:
            case SymbolKind.LocalVariable:
            case SymbolKind.GlobalVariable:
            case SymbolKind.Property:
            case SymbolKind.TemplateParameter:
                return IconGroup.Variable;
            case SymbolKind.Enum:
                return IconGroup.Enum;
            case SymbolKind.Typedef:
                return IconGroup.Typedef;
            case SymbolKind.ClassTemplate:
            case SymbolKind.FunctionTemplate:
                return IconGroup.Template;
            default:
                return IconGroup.None;
        }
    }

    /// <summary>
    /// Forces a commit on any char when the typed text starts with a digit, or when nothing is
    /// typed yet and the char is a digit; otherwise the base class decides.
    /// </summary>
    public override Nullable<bool> ShouldCommitOnChar(string aTextSoFar, int aCurrentContextPos, char aChar)
    {
        if (!string.IsNullOrEmpty(aTextSoFar) && aTextSoFar[0] >= '0' && aTextSoFar[0] <= '9')
            return true;
        if (string.IsNullOrEmpty(aTextSoFar) && aChar >= '0' && aChar <= '9')
            return true;
        return base.ShouldCommitOnChar(aTextSoFar, aCurrentContextPos, aChar);
    }

    /// <summary>
    /// Acts only for pointer member access and only when the char just before the caret is '.'. Any
    /// failure or exception leaves the text unchanged.
    /// </summary>
    public override void ReplaceDotWithArrow(IVsTextView aView)
    {
        if (m_Results.Context.AccessKind == MemberAccessKind.Pointer)
        {
            try
            {
                int line, charOffset;
                if (ErrorHandler.Failed(aView.GetCaretPos(out line, out charOffset)) || charOffset < 1)
                    return;

                string txt;
                if (ErrorHandler.Failed(aView.GetTextStream(line, charOffset - 1, line, charOffset, out txt)) || txt != ".")
                    return;

                aView.ReplaceTextOnLine(line, charOffset - 1, 1, "->", 2);
                // Keeps the stored offset in step with the line, which is one char longer after
                // "." becomes "->".
                m_CurrentCharOffset++;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Shared kind table indexed by ItemKind value; entries are null for kinds without an
    /// attribute.
    /// </summary>
    static KindAttribute[] m_TypeDescriptions;
    CompletionResults m_Results;
    SuggestionTypes m_SuggestionsType;
    /// <summary>
    /// Synthetic entries placed ahead of the result items; its length offsets every combined index.
    /// </summary>
    string[] m_DeclarationKeywords;
    Dictionary<string, VsExpansion> m_Snippets;
    CppExpansionSession m_ExpansionSession;
    bool m_CompletionCommittedRecoveryMode;
    DateTime m_BuildTime;
    /// <summary>
    /// Taken from the completion context at construction; it changes both commit rules and
    /// underscore filtering.
    /// </summary>
    bool m_HaveUnderscorePrefix;
}
