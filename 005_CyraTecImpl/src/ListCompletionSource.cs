/*
 * Presents a caller-supplied list of objects as completion entries, each shown and inserted
 * through ToString and all sharing one icon. Committing raises Committed first, and handlers may
 * suppress the insertion and ask for the commit char to be typed instead.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;

class ListCompletionSource : GenericAsyncSuggestionsSource
{
    public delegate void SelectTypeDelegate(ListCompletionSource aSource, IVsTextView aView, string aMenuText, object aSelectedItem, char aCommitChar, ref bool aDontInsertText, ref bool aAlsoInsertTab);

    /// <summary>
    /// The suggestions list is kept by reference, so later changes to it change ItemCount and the
    /// names shown.
    /// </summary>
    public ListCompletionSource(LanguageServiceHost owner, int line, int charOffset, List<object> suggestions, IconGroup themeIcon)
        : base(owner, line, charOffset)
    {
        m_Suggestions = suggestions;
        m_ThemeIcon = themeIcon;
    }

    public override int ItemCount
    {
        get
        {
            return m_Suggestions.Count;
        }
    }

    public override string GetItemName(int index)
    {
        return m_Suggestions[index].ToString();
    }

    public override string GetItemSortText(int index)
    {
        return m_Suggestions[index].ToString();
    }

    public override int GetItemImageIndex(int index)
    {
        // Every item uses the same image index, the icon group's own value.
        return (int)m_ThemeIcon;
    }

    public override bool SmartSuggestionsEnabled
    {
        get
        {
            return true;
        }
    }

    public override bool CanCommitItem(int index)
    {
        return true;
    }

    public override bool IsFunctionItem(int index)
    {
        return false;
    }

    public override int DefaultPriority
    {
        get
        {
            return 0;
        }
    }

    protected override int GetItemKindValue(int index)
    {
        return 0;
    }

    public override string GetDeclarationInfo(int index, bool aNewImplementation, out string aIntro, out string aExtension, out EventHandler ev)
    {
        aIntro = aExtension = null;
        ev = null;
        return null;
    }

    protected override bool IsReadOnly
    {
        get { return false; }
    }

    /// <summary>
    /// Space commits; any other char returns null and leaves the decision to the caller.
    /// </summary>
    public override Nullable<bool> ShouldCommitOnChar(string aTextSoFar, int aCurrentContextPos, char aChar)
    {
        if (aChar == ' ')
            return true;
        return null;
    }

    public event SelectTypeDelegate Committed;


    /// <summary>
    /// Tab forces the attributes to 1. An out-of-range index or zero attributes returns false with
    /// a null committed string.
    /// </summary>
    public override bool CommitItem(IVsTextView aView, string aMenuText, int aSelectedIndex, int aAttributes, char aCommitChar, out string aCommittedString)
    {
        if (aCommitChar == '\t')
            aAttributes = 1;

        aCommittedString = null;
        if (aSelectedIndex < 0 || aSelectedIndex >= m_Suggestions.Count || (aAttributes == 0))
            return false;

        bool dontInsertText = false;
        bool alsoInsertTab = false;
        // Handlers receive the selected object itself, and both flags start false, so the default
        // is a normal insertion.
        if (Committed != null)
            Committed(this, aView, aMenuText, m_Suggestions[aSelectedIndex], aCommitChar, ref dontInsertText, ref alsoInsertTab);

        if (!dontInsertText)
        {
            InsertCompletionText(aView, m_Suggestions[aSelectedIndex].ToString(), false, false);
            aCommittedString = m_Suggestions[aSelectedIndex].ToString();
        }
        else
        {
            // When insertion is suppressed, the commit char is inserted only if a handler set
            // alsoInsertTab, and the committed string stays null.
            if (alsoInsertTab)
                InsertText(aView, aCommitChar);
        }

        return true;
    }

    internal void CommitWithTab(IVsTextView aView)
    {
        InsertText(aView, '\t');
    }

    List<object> m_Suggestions;
    IconGroup m_ThemeIcon;
}
