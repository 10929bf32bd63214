/*
 * Looks up services by Type and also exposes the OLE-interop IServiceProvider directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface IServiceHost
{
	object GetService(Type a);
	Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider { get; }
}
