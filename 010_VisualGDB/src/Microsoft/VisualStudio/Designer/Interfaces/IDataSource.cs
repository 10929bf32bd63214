/*
 * Exposes a SourceKind, an item array, a settable Value and a Changed event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface IDataSource
{
	SourceKind Kind { get; }
	object[] Items { get; }
	object Value { get; set; }
	event EventHandler Changed;
}
