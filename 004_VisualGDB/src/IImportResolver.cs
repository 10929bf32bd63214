/*
 * Resolves the links that an archive import deferred until all files are in place, and hands back
 * messages through an out list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public interface IImportResolver : IImportBase
{
	void ResolveImports(List<IImportItem> items, out List<string> messages, string context, Action<string> logger);
}
