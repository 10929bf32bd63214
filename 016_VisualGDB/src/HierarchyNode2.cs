using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;

/// <summary>
/// One item of a project hierarchy: the hierarchy and the item's id in it (the context that
/// documents are opened and browse objects are made for).
/// </summary>
public struct HierarchyNode2
{
	public ProjectHierarchy Owner;
	public uint Index;

	public HierarchyNode2(ProjectHierarchy owner, uint index)
	{
		Owner = owner;
		Index = index;
	}
}
