using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;

public struct ProjectEntry
{
	public BaseProjectNode Owner;
	public uint Index;

	public ProjectEntry(BaseProjectNode owner, uint index)
	{
		Owner = owner;
		Index = index;
	}
}
