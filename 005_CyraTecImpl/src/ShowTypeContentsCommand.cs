/*
 * Code map command for type nodes. It adds a node for each entity recorded as content of the type
 * and links the type node to each one with a References link.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;

internal class ShowTypeContentsCommand : NodeContentsCommandBase
{
	public ShowTypeContentsCommand(CodeMapProvider service)
		: base(service)
	{ }
	public override CodeMapNodeType[] SupportedNodeTypes
	{
		get { return new CodeMapNodeType[] { CodeMapNodeType.Type }; }
	}

	public override string GetName(ICodeMapNode[] nodes)
	{
		return "Show Type Contents";
	}

	public override string ProgressOpName
	{
		get { return "Searching for type contents"; }
	}

	/// <summary>
	/// Returns null when the info block, its index or its definition info is missing. If the type
	/// has no content entry, an empty array is returned. Entries whose entity is not in the index,
	/// or whose kind maps to Unknown, are skipped without a link.
	/// </summary>
	protected override ICodeMapNode[] GetChildNodes
		(ICodeMapNode context, CodeSenseBackend backend, ProjectContext location,
		uint type, RdbInfoBlock ctx, ICodeMapTransaction transaction, ICodeMapProgress progress)
	{
		if (ctx == null || ctx.Index == null || ctx.DefinitionInfo == null)
			return null;

		List<ICodeMapNode> rv = new List<ICodeMapNode>();
		RdbInfoBlock.ContentIndex.TypeContents tc;
		if (ctx.DefinitionInfo.TypeIDToContent.TryGetValue(type, out tc) && tc.ContentIDs != null)
			foreach (RdbInfoBlock.ContentIndex.TypeContents.TypeContentEntry e in tc.ContentIDs)
			{
				RdbInfoBlock.RdbTypeInfo ed;
				if (!ctx.Index.TryGetValue(e.EntityID, out ed))
					continue;

				ICodeMapNode node = CodeMapProvider.FindOrCreateNode(transaction, ed.GetID(), CodeMapProvider.ToNodeType(e.Type),
					m_Service.languagePackage.Settings.CodeMap.StripScopeFromNodeNames);
				if (node != null)
				{
					rv.Add(node);
					transaction.CreateLinkIfMissing(context, node, CodeMapLinkType.References);
				}
			}

		return rv.ToArray();
	}
}
