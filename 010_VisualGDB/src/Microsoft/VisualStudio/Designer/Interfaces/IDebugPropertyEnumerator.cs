using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The Guid identifies this interface to COM. Because it is IUnknown-based, native callers bind to
/// methods by vtable slot in declaration order. Renaming is harmless, but reordering, inserting or
/// changing the Guid breaks existing callers.
/// </summary>
[ComVisible(true), Guid("8590DD4C-BF52-4AEF-8348-E0DAC9C65268"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDebugPropertyEnumerator
{
	/// <summary>
	/// PreserveSig returns the HRESULT as int instead of turning failures into exceptions, so
	/// callers must check the result themselves.
	/// </summary>
	[PreserveSig]
	int GetPropertyInfo(uint a, out PropertyInfo b);
	[PreserveSig]
	int GetCount(out uint a);
	[PreserveSig]
	int Skip(uint a);
	[PreserveSig]
	int Reset();
	/// <summary>
	/// String parameters on COM interfaces marshal as BSTR by default. The out value is allocated
	/// by the callee and freed by the marshaler.
	/// </summary>
	[PreserveSig]
	int GetDisplayName(out string a);
	[PreserveSig]
	int SetDisplayName(string a);
}
