/*
 * Builds the semantic-outline nodes shown for declared symbols and for preprocessor macro
 * definitions, plus the caption of a go-to navigation action. OutlineNodeData takes its icon,
 * flags, display name, filter category, symbol ID and source key from the item's declaration.
 * MacroOutlineNode derives its symbol ID, name and filter category from the macro name alone. Both
 * nodes prefer a specific quote and fall back to a default or base quote when none can be made.
 */
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;

/// <summary>
/// An outline node for a declared symbol.
/// </summary>
public class OutlineNodeData : SemanticNodeBase, ISymbolNode, ISemanticOutlineNode
{
	/// <summary>
	/// Taken from the item once, in the constructor. Name, FilterableKind, SemanticNodeId and
	/// SourceRange all read this field, not the item.
	/// </summary>
	private NavigationInfo.ScopeDeclaration declaration;

	public OutlineNodeData(OutlineContext context, CodeOutline.SymbolOutlineItem item)
		: base(context, item)
	{
		declaration = item.Declaration;
		Icon = SymbolTypeExtensions.ToSymbolType(declaration.EntityKind);
		// GetOutlineFlags returns a nullable value, so a kind with no outline flags gets the
		// enum's default value.
		Flags = SymbolKindExtensions.GetOutlineFlags(declaration.EntityKind).GetValueOrDefault();
	}

	public override NodeQuote BuildQuote(QuoteContext context)
	{
		CodeOutline.SymbolOutlineItem item = Item as CodeOutline.SymbolOutlineItem;
		if (item != null)
		{
			NavigationInfo.ScopeDeclaration scope = item.Declaration;
			// A quote spanning the declaration's anchor to its cursor is tried first, then the
			// default quote. The base quote is used only when the item is not a symbol item or its
			// range is not valid.
			if (scope != null && scope.Range.IsValid)
			{
				NodeQuote? quote = NodeQuote.TryCreate(this, context, ((SourceRange2)scope.Range).Anchor, ((SourceRange2)scope.Range).Cursor, default(SourceCoordinates));
				if (quote.HasValue)
					return quote.Value;
				return NodeQuote.CreateDefault(this, context);
			}
		}
		return base.BuildQuote(context);
	}

	public LocalVisitableNodeName Name
	{
		get
		{
			return new LocalVisitableNodeName(null, declaration.FormatName(MemberFlags.None, false, false, null), VisitableNameFlags.None, null);
		}
	}

	public IndexableNameSubtype FilterableKind
	{
		get
		{
			// The first matching test wins, so Namespace and EnumConstant are settled before the
			// broader callable, type-like and data-member tests. A kind matching none of them maps
			// to None.
			SymbolKind kind = declaration.EntityKind;
			if (kind == SymbolKind.Namespace)
				return IndexableNameSubtype.Namespace;
			if (kind == SymbolKind.EnumConstant)
				return IndexableNameSubtype.Constant;
			if (SymbolKindExtensions.IsCallable(kind))
				return IndexableNameSubtype.Function;
			if (SymbolKindExtensions.IsTypeLike(kind))
				return IndexableNameSubtype.Class;
			if (SymbolKindExtensions.IsDataMember(kind))
				return IndexableNameSubtype.Variable;
			return IndexableNameSubtype.None;
		}
	}

	public DriverSpecificSymbolID SemanticNodeId
	{
		get
		{
			return declaration.Range.Symbol.GetSymbolID(false);
		}
	}

	public OutlineNodeKey SourceRange
	{
		get
		{
			return OutlineNodeKey.Create(declaration.StartOffset, declaration.EndOffset);
		}
	}
}

/// <summary>
/// An outline node for a preprocessor macro definition.
/// </summary>
public class MacroOutlineNode : SemanticNodeBase, ISymbolNode, ISemanticOutlineNode
{
	private string macroName;

	public MacroOutlineNode(OutlineContext context, CodeOutline.DefineOutlineItem item)
		: base(context, item)
	{
		macroName = item.Macro.Name;
		Icon = GeneralizedSymbolType.PreprocessorMacro;
		// Every macro node gets the same icon and flags, whatever the macro is.
		Flags = SemanticOutlineNodeFlags.CanAutoSelectFromRange;
	}

	public DriverSpecificSymbolID SymbolId
	{
		get
		{
			return Localizer.MakeMacroID(macroName);
		}
	}

	public LocalVisitableNodeName Name
	{
		get
		{
			return new LocalVisitableNodeName("#define", macroName, VisitableNameFlags.None, null);
		}
	}

	public IndexableNameSubtype FilterableKind
	{
		get
		{
			return IndexableNameSubtype.Constant;
		}
	}

	public override NodeQuote BuildQuote(QuoteContext context)
	{
		// The context passed in is ignored; the quote is always built with QuoteContext.Default.
		return NodeQuote.CreateDefault(this, QuoteContext.Default);
	}
}

/// <summary>
/// Navigates to the given name.
/// </summary>
public class GoToNameAction : NavigationAction
{
	private IndexableName name;

	public GoToNameAction(IndexableName name)
		: base(ActionKind.GoTo)
	{
		this.name = name;
	}

	public override string Caption
	{
		get
		{
			// For a name whose DisplayName is foo, the caption reads: Go to 'foo'.
			return "Go to '" + name.DisplayName + "'";
		}
	}
}
