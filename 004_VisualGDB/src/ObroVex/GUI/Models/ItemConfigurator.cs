using ZalmeZa.Parsing.SemanticOutline;

namespace ObroVex.GUI.Models
{
	/// <summary>
	/// The quoting-mode editor of an auxiliary scope (a symbol or file that the request takes in
	/// besides the primary scope): made by the scope's resolved node over the scope's mode, and
	/// setting the mode that the user picks on the scope.
	/// </summary>
	public class ItemConfigurator : ScopeConfigurator
	{
		readonly AuxiliaryScopeItem.PersistentScopeItem _Item;

		public ItemConfigurator(AuxiliaryScopeItem.PersistentScopeItem item)
			: base(item.RootNode?.CreateScopeEditor()?.CreateQuotingMode(item.QuotingMode, true))
		{
			_Item = item;
		}

		protected override void OnModeEdited(ReferencedNodeQuotingMode mode)
		{
			// A null mode keeps the one the scope has.
			if (mode != null)
				_Item.QuotingMode = mode;
		}
	}
}
