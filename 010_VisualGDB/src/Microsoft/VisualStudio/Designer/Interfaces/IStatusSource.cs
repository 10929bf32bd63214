/*
 * A data source that can be refreshed and reports its owner's SourceKind. It raises StatusChanged
 * with plain EventArgs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface IStatusSource : IDataSource
{
	void Refresh();
	SourceKind Owner { get; }
	event EventHandler StatusChanged;
}
