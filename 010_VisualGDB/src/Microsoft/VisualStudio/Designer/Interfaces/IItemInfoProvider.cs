/*
 * COM-visible contract, identified by its Guid, for fetching one ItemInfo record by a uint key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComVisible(true), Guid("8FD7F3BB-C09E-4c0c-830F-114FFA8BF4F8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IItemInfoProvider
{
	/// <summary>
	/// PreserveSig makes the int the raw HRESULT, so COM failure codes come back as return values
	/// instead of exceptions.
	/// </summary>
	[PreserveSig]
	int GetItemInfo(uint b, out ItemInfo a);
}
