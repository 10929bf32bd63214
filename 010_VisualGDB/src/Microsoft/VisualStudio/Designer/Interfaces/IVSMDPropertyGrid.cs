using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Designer.Interfaces
{
	/// <summary>
	/// TypeIdentifier marks an embedded interop type. The runtime matches it to other copies by
	/// Guid and member layout, so its members must match the real interface exactly.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("74946810-37A0-11D2-A273-00C04F8EF4FF")]
	[global::System.Runtime.InteropServices.TypeIdentifier]
	public interface IVSMDPropertyBrowser
	{
		[return: MarshalAs(UnmanagedType.Interface)]
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		IVSMDPropertyGrid CreatePropertyGrid();
	}

	/// <summary>
	/// Members map to vtable slots in declaration order, with each property's accessors counted in
	/// place. Reordering or removing members shifts every later slot.
	/// </summary>
	[Guid("74946837-37A0-11D2-A273-00C04F8EF4FF")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComImport]
	[global::System.Runtime.InteropServices.TypeIdentifier]
	public interface IVSMDPropertyGrid
	{
		[DispId(1610678273)]
		int SelectedCount
		{
			[MethodImplAttribute(MethodImplOptions.InternalCall)]
			get;
		}
		[DispId(1610678274)]
		_PROPERTYGRIDSORT PropertySort
		{
			[MethodImplAttribute(MethodImplOptions.InternalCall)]
			get;
			[MethodImplAttribute(MethodImplOptions.InternalCall)]
			[param: In]
			 set;
		}

		/// <summary>
		/// This Dispose is a COM method slot, not IDisposable, so a using statement will not call
		/// it.
		/// </summary>
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		void Dispose();

		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		void Refresh();

		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		void SetOption([In] _PROPERTYGRIDOPTION Option, [MarshalAs(UnmanagedType.Struct), In] Object pValue);

		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		void SetSelectedObjects(int c, [In] int ppObjs);
	}
}
