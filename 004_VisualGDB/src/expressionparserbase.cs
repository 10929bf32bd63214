/*
 * Defines semantic outline nodes for functions, escaped functions whose label is prefixed with
 * "@", namespaces and using directives, plus a "Go to" item. Each outline node passes its base a
 * display name, a symbol type and an index subtype, then adds flags. The two function nodes are
 * marked DoNotRecurse and ExportedAtomically, and FunctionOutlineNode also picks coordinates from
 * its symbol when quoting. Namespace nodes take children from a nested body when present. Using
 * nodes report no children.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class FunctionOutlineNode:pr5
{
	readonly gi2 _declaration;
	readonly ti2.i _function;

	/// <summary>
	/// The label comes from function.e.i() and is flagged IsFunction.
	/// </summary>
	public FunctionOutlineNode(p7 globalNode, gi2 declaration, ti2.i function):base(globalNode, declaration, new ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName(null, function.e.i(), ZalmeZa.Parsing.SemanticOutline.VisitableNameFlags.IsFunction), 
		ZalmeZa.Tools.GeneralizedSymbolType.Method, ZalmeZa.SymbolIndexes.IndexableNameSubtype.Function)
	{
		_declaration = declaration;
		_function = function;
		Flags |=ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CanAutoSelectFromRange | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.DoNotRecurse
			| ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.SuggestEditingScope | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.ExportedAtomically 
			|ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CreateNavigationAnnotation | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation;
	}

	public override hj3 BuildQuote(qo4 context)
	{
		// Starts from the declaration's own coordinates. If _function.d is set it is preferred,
		// else _function.c, and that symbol's coordinates replace them.
		var targetCoords = _declaration.f.g.d;

		var targetSymbol = _function.d ?? _function.c;
		if(targetSymbol != null)
			targetCoords = targetSymbol.d;

		// When hj3.i returns null, falls back to the base quote instead of failing.
		var quote = hj3.i(this, context, _declaration.a.d.m, _declaration.a.k.m, targetCoords);
		if (quote == null)
			return base.BuildQuote(context);
		return quote.Value;
	}
}


public class EscapedFunctionOutlineNode:pr5
{
	readonly ys5 _declaration;
	readonly ti2.i _function;

	/// <summary>
	/// Same setup as FunctionOutlineNode except that the label carries the "@" prefix.
	/// </summary>
	public EscapedFunctionOutlineNode(p7 globalNode, ys5 declaration, ti2.i function):base(globalNode, declaration, new ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName(null, function.e.i(), ZalmeZa.Parsing.SemanticOutline.VisitableNameFlags.IsFunction, "@"), 
		ZalmeZa.Tools.GeneralizedSymbolType.Method, ZalmeZa.SymbolIndexes.IndexableNameSubtype.Function)
	{
		_declaration = declaration;
		_function = function;
		Flags |=ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CanAutoSelectFromRange | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.DoNotRecurse
			| ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.SuggestEditingScope | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.ExportedAtomically 
			|ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CreateNavigationAnnotation | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation;
	}

	public override hj3 BuildQuote(qo4 context)
	{
		// Unlike FunctionOutlineNode, no declaration or symbol coordinates are used: quoting is
		// left entirely to the base.
		return base.BuildQuote(context);
	}
}


public class NamespaceOutlineNode:pr5
{
	readonly c33 _namespace;

	/// <summary>
	/// A namespace with null e is labelled "&lt;anonymous namespace&gt;". Otherwise the label is
	/// built from e by ti2.a.
	/// </summary>
	public NamespaceOutlineNode(p7 globalNode, c33 namespaceDeclaration):base(globalNode, namespaceDeclaration, new ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName("namespace", namespaceDeclaration.e == null ? "<anonymous namespace>" : ti2.a(namespaceDeclaration.e)),
		 ZalmeZa.Tools.GeneralizedSymbolType.Namespace, ZalmeZa.SymbolIndexes.IndexableNameSubtype.Namespace)
	{
		_namespace = namespaceDeclaration;
		// Leaves out DoNotRecurse and ExportedAtomically, unlike the function nodes, so children
		// are visited and exported separately.
		Flags |=ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CanAutoSelectFromRange | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.SuggestEditingScope 
			| ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CreateNavigationAnnotation | ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation;
	}

	protected override IEnumerable<g21> GetChildren()
	{
		// Children come from the nested g when present, otherwise from the declaration itself.
		if (_namespace.g != null)
			return _namespace.g.b_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2();
		return _namespace.b_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2();
	}
}


public class UsingOutlineNode:pr5
{
	readonly ys5 _declaration;

	/// <summary>
	/// The label skips the first two items of item.b and is always shown with its node type.
	/// </summary>
	public UsingOutlineNode(p7 globalNode, ys5 declaration, jy1 item):base(globalNode, declaration, new ZalmeZa.Parsing.SemanticOutline.LocalVisitableNodeName("using", ti2.b(item.b.Skip(2)), ZalmeZa.Parsing.SemanticOutline.VisitableNameFlags.NodeTypeAlwaysVisible), ZalmeZa.Tools.GeneralizedSymbolType.Include, ZalmeZa.SymbolIndexes.IndexableNameSubtype.None)
	{
		_declaration = declaration;
		Flags |= ZalmeZa.Parsing.SemanticOutline.SemanticOutlineNodeFlags.CanAutoSelectFromRange;
	}

	protected override IEnumerable<g21> GetChildren()
	{
		// An empty array, so a using node is always a leaf.
		return new g21[0];
	}
}


public class GoToItem:wp
{
	public z84 Target;

	public GoToItem(z84 target)
		:base(np4.d)
	{
		this.Target = target;
	}

	public override string Description
	{
		get
		{
			// Builds the text "Go to 'X'", where X is the target's n, e.g. "Go to 'main'".
			return "Go to '" + Target.n +"'";
		}
	}
}
