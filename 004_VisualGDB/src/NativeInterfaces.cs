using System;
using System.Runtime.InteropServices;

/// <summary>
/// Takes another interface of a native engine object, and releases the reference taken.
/// </summary>
public static class NativeInterfaces
{
	/// <summary>
	/// The object as _Type; an object that does not implement it throws InvalidCastException.
	/// </summary>
	public static _Type Query<_Type>(object instance) where _Type : class
	{
		if (instance == null)
			return null;
		return (_Type)instance;
	}

	/// <summary>
	/// Releases one reference of a COM object taken by Query; other objects are left alone, as their
	/// owner releases them.
	/// </summary>
	public static void Release(object instance)
	{
		if (instance != null && Marshal.IsComObject(instance))
			Marshal.ReleaseComObject(instance);
	}
}
