using System;
using System.Runtime.InteropServices;

/// <summary>
/// Releases an object of the native engine: a COM object loses its references at once (all of
/// them when final is set), anything else is disposed if it can be. Null is ignored.
/// </summary>
public static class NativeObjectReleaser
{
	public static void Release(object instance, bool final)
	{
		if (instance == null)
			return;
		if (Marshal.IsComObject(instance))
		{
			if (final)
				Marshal.FinalReleaseComObject(instance);
			else
				Marshal.ReleaseComObject(instance);
		}
		else
			(instance as IDisposable)?.Dispose();
	}
}
