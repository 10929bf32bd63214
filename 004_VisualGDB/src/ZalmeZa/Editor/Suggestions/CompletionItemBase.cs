using System;
using ZalmeZa.ExtensibilityLinkage.Editors;

namespace ZalmeZa.Editor.Suggestions
{
    /// <summary>
    /// A plain entry of a completion list: its text, its icon and how it is shown.
    /// </summary>
    public class CompletionItemBase : ILimitBase
    {
        string _InsertionText;
        string _FilterText;
        string _ToolTip;

        public CompletionItemBase(string text, Enum icon)
        {
            Text = text;
            Icon = icon;
        }

        /// <summary>
        /// The text shown in the list and matched against what is typed.
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// The icon shown beside the text (any icon enum, such as SpecialCategoryIcon).
        /// </summary>
        public Enum Icon { get; }

        public CompletionItemFlags Flags { get; set; }

        /// <summary>
        /// The text matched against what is typed; the shown text unless set otherwise (an entry
        /// shown as "${NAME}" is matched by NAME).
        /// </summary>
        public string FilterText => _FilterText ?? Text;

        public void SetFilterText(string text)
        {
            _FilterText = text;
        }

        /// <summary>
        /// The text a commit puts into the editor; the shown text unless set otherwise.
        /// </summary>
        public string InsertionText
        {
            get { return _InsertionText ?? Text; }
            set { _InsertionText = value; }
        }

        /// <summary>
        /// The text shown beside the entry when it is selected (a CMake variable's value).
        /// </summary>
        public void SetToolTip(string text)
        {
            _ToolTip = text;
        }

        /// <summary>
        /// The description shown beside the entry when it is selected: the tooltip text when one is
        /// set; a plain entry has none.
        /// </summary>
        public virtual CompletionDescription BuildDescription(CompletionContext context)
        {
            return _ToolTip == null ? null : RichTextLine.FromPlainText(_ToolTip);
        }
    }
}
