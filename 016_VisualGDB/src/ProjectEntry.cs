using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;

public struct ProjectEntry
{
	public ProjectHierarchy Owner;
	public uint Index;

	public ProjectEntry(ProjectHierarchy owner, uint index)
	{
		Owner = owner;
		Index = index;
	}
}
