/*
 * COM interface based on IUnknown, with a fixed GUID, for getting a name or raw bytes by numeric
 * id and for reading an error code. The name comes back through an out parameter, and ReadData's
 * enum argument is marshalled as a 32-bit integer.
 */
using System;
using System.Runtime.InteropServices;

[Guid("05F18D93-01F6-4D4C-B83A-C8B31DF0AD72")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INativeSymbolSource
{
	void QueryName(uint id, out string name);
	int ErrorCode { get; }
	[it3(new Type[] { typeof(ReportCode), typeof(IComPlugin) })]
	byte[] ReadData(uint id, [MarshalAs(UnmanagedType.I4)] IntegerMarshalType marshalType);
}
