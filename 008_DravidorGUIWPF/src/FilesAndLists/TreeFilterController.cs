namespace Dravidor.GUI.WPF.FilesAndLists
{
	public partial class TreeFilterController<Ty>
	{
		/// <summary>
		/// With no filter text the first rule is skipped (when the controller was made so) and
		/// the whole tree is shown.
		/// </summary>
		ProgressPhase FilterNode1(GridItem node)
		{
			var filter = ParsedFilter;
			if (filter == null && _SkipFirstDelegateWithNoFilter)
				return _DefaultFilterResult;
			return _Predicate1((Ty)(object)node, filter);
		}

		ProgressPhase FilterNode2(GridItem node) => _Predicate2((Ty)(object)node);

		ProgressPhase FilterNode3(GridItem node) => _Predicate3((Ty)(object)node);
	}
}
