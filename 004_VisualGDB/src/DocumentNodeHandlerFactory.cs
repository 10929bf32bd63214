/// <summary>
/// Chooses a handler for a markup node: a DocumentNode is matched against the build context's
/// runtime type in a fixed order, selection rule, then image lookup, then style rule.
/// </summary>
internal class DocumentNodeHandlerFactory : HandlerFactoryBase
{
	public override Handler CreateHandler(MarkupNode node, BuildContext context)
	{
		DocumentNode documentNode = node as DocumentNode;
		if (documentNode != null)
		{
			RuleSet.SelectionRule selectionRule = context as RuleSet.SelectionRule;
			// A selection rule the node type does not support falls through to the later checks.
			if (selectionRule != null && DocumentNode.SupportsSelection(selectionRule))
				return new ElementBinding(documentNode, selectionRule);

			IndexedMap<MarkupNode, ImageCatalog.ImageIndex, RuleSet.StyleRule>.IndexedLookup imageLookup = context as IndexedMap<MarkupNode, ImageCatalog.ImageIndex, RuleSet.StyleRule>.IndexedLookup;
			if (imageLookup != null)
				return new ImageBinding(node, imageLookup, this);

			RuleSet.StyleRule styleRule = context as RuleSet.StyleRule;
			if (styleRule != null)
				return new StyleBinding(documentNode, styleRule);
		}
		// Reached for any other node or unmatched context.
		return base.CreateHandler(node, context);
	}
}
