/*
 * Lets an editor client be given an ILanguageHost. The property is write-only, so it cannot be
 * read back through this interface.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public interface IHostBindable : IEditorClient
{
	ILanguageHost Host { set; }
}
