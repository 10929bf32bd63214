using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class ReferenceEmitter
{

	/// <summary>
	/// In Brief mode, non-atomic scopes are added as replaceable, with their auto-sibling children
	/// added as header context. Otherwise the scope is added exactly.
	/// </summary>
	static void IncludePersistentScope(ReferenceBuilder psob, RootedSemanticOutlineNode scope, ReferencedNodeQuotingMode mode)
	{
		if ((mode is ReferencedNodeQuotingMode.Brief) && (scope.Flags & SemanticOutlineNodeFlags.ExportedAtomically) == 0)
		{
			psob.AddNode(scope, DescribedNodeType.ReferencedReplaceable);
			foreach (var child in scope.ChildNodes.AllNodes)
				if ((child.Flags & SemanticOutlineNodeFlags.NoAutoSibling) == 0)
					psob.AddNode(child, DescribedNodeType.HeaderContext);
		}
		else
			psob.AddNode(scope, DescribedNodeType.ReferencedExact);


		// Sibling headers are added only while nestingLevel is 0. Each ancestor raises it by one,
		// and a decrement in the same pass keeps it at 0, so the next ancestor up also contributes
		// its siblings.
		int nestingLevel = 0;
		var siblingHost = scope;
		for (var p = scope.Parent; p != null; p = p.Parent)
		{
			if ((mode is ReferencedNodeQuotingMode.Full f) && f.Parameters.IncludeCondensedSiblings)
			{
				if (nestingLevel == 0 && (p.Flags & SemanticOutlineNodeFlags.NonAutoSiblingScope) != 0)
				{
					siblingHost = p;
					nestingLevel--;
				}
				else if (nestingLevel == 0)
				{
					// siblingHost is skipped because it is already added as the scope or as an
					// ancestor.
					foreach (var child in p.ChildNodes.AllNodes)
						if ((child.Flags & SemanticOutlineNodeFlags.NoAutoSibling) == 0 && !ReferenceEquals(child, siblingHost))
							psob.AddNode(child, DescribedNodeType.HeaderContext);

					if ((p.Flags & SemanticOutlineNodeFlags.PassThroughSiblingWise) != 0)
					{
						nestingLevel--;
						siblingHost = p;
					}
				}
			}
			psob.AddNode(p, DescribedNodeType.ReferencedReplaceable);
			nestingLevel++;
		}

		if (mode is ReferencedNodeQuotingMode.Full f2 && f2.Parameters.IncludeImportStatements)
			psob.IncludeGloballyUsedItems();
	}

	public static Document BuildReferences(ReferenceRequest cache, WrappedSemanticOutline baseOutline, params PersistentScope[] scopes)
	{
		var psob = new ReferenceBuilder(baseOutline, cache.Scanner);
		foreach (var scope in scopes)
		{
			var nodeRef = scope.Node;
			// Invalid references, and references that no longer resolve in the outline, are
			// skipped silently.
			if (!nodeRef.IsValid)
				continue;
			var node = baseOutline.LookupNode(scope.Node);
			if (node != null)
				ReferenceEmitter.IncludePersistentScope(psob, node, scope.Mode);
		}
		return psob.Finalize(baseOutline, cache);
	}

}
