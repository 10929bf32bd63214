namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// One entry of the outline view's scope bar (its Scope, outermost first): the name of an
	/// enclosing symbol, the "::" that follows it (null after the innermost one) and its icon;
	/// a click selects the symbol's node in the outline.
	/// </summary>
	public interface ICodeExplorerOutlineScopeItem
	{
		string ScopeText { get; }
		string ScopeSuffix { get; }
		GlobalSymbolIcon Icon { get; }
		void HandleClick();
	}
}
