/*
 * Holds text-and-icon labels for two quoting options and builds view models that show them next to
 * two editable flags. The view model reads the labels through its parent on every get, so changing
 * a label on the SettingsOption is seen by view models already made. The flags start from a Full
 * template and are turned back into a Full mode by ToQuotingMode.
 */
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Documents;
using ZalmeZa.Tools;
using System.Windows;
using System.ComponentModel;

public class SettingsOption : OptionItemBase
{
	public struct OptionLabel
	{
		public string Text;
		public object Icon;
	}

	public SettingsOption(string includeImportStatementNote, GeneralizedSymbolType icons, ISemanticOutlineNode currentNode = null)
	{
		var parentName = currentNode?.Name.Name;
		// When currentNode is null or has no name, ParentOption stays at its default, with null
		// Text and Icon.
		if (parentName != null)
		{
			var icon = currentNode.Icon;
			ParentOption.Text = parentName;
			ParentOption.Icon = icon;
		}

		ImportStatementsOption.Text = includeImportStatementNote;
		// The symbol type is stored boxed as the icon object.
		ImportStatementsOption.Icon = icons;
	}

	public IQuotingMode CreateQuotingMode(ReferencedNodeQuotingMode template, bool popupNotSpinner) => new QuotingModeViewModel(this, template);

	class QuotingModeViewModel : ObservableBase, ISimplePrimaryScopeConfigurator, IQuotingMode, INotifyPropertyChanged
	{
		SettingsOption mParent;
		bool mIncludeImportStatements, mIncludeParent;
		public QuotingModeViewModel(SettingsOption parent, ReferencedNodeQuotingMode template)
		{
			mParent = parent;
			
			// For any other template kind, both flags start false.
			if (template is ReferencedNodeQuotingMode.Full full)
			{
				this.mIncludeImportStatements = full.Parameters.IncludeImportStatements;
				// IncludeParent stands for IncludeCondensedSiblings, and ToQuotingMode maps it
				// back the same way.
				this.mIncludeParent = full.Parameters.IncludeCondensedSiblings;
			}
		}

		public bool IncludeImportStatements 
		{
			get => this.mIncludeImportStatements; 
			// The notification is raised even when the value is unchanged.
			set { this.mIncludeImportStatements = value; OnPropertyChanged("IncludeImportStatements"); }
		}

		public string IncludeImportStatementsText => this.mParent.ImportStatementsOption.Text;
		public object IncludeImportStatementsIcon => this.mParent.ImportStatementsOption.Icon;

		public bool IncludeParent
		{
			get => this.mIncludeParent;
			set { this.mIncludeParent = value; OnPropertyChanged("IncludeParent"); }
		}

		public string IncludeParentText => this.mParent.ParentOption.Text;
		public object IncludeParentIcon => this.mParent.ParentOption.Icon;

		public ReferencedNodeQuotingMode ToQuotingMode() => new ReferencedNodeQuotingMode.Full
		{
			Parameters = new FullQuotingModeParameters
			{
				IncludeImportStatements = this.IncludeImportStatements,
				IncludeCondensedSiblings = this.IncludeParent,
			}
		};
	}

	public OptionLabel ImportStatementsOption;
	public OptionLabel ParentOption;
}
