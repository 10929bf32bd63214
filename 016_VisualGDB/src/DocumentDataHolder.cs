using System;
using System.Runtime.InteropServices;

/// <summary>
/// Owns one reference to a COM interface pointer (the document data that the running document
/// table hands out, or an interface of a managed object handed to the table) and releases it on
/// Dispose.
/// </summary>
internal sealed class DocumentDataHolder : IDisposable
{
	/// <summary>
	/// Filled through an out parameter of the shell or by the constructor; IntPtr.Zero holds
	/// nothing.
	/// </summary>
	public IntPtr Handle;

	public DocumentDataHolder()
	{
	}

	/// <summary>
	/// Holds a pointer to the given interface of the object.
	/// </summary>
	public DocumentDataHolder(object obj, Type interfaceType)
	{
		Handle = Marshal.GetComInterfaceForObject(obj, interfaceType);
	}

	public void Dispose()
	{
		if (Handle != IntPtr.Zero)
		{
			Marshal.Release(Handle);
			Handle = IntPtr.Zero;
		}
	}
}
