using System;

/// <summary>
/// Installs the workaround for the compatibility issues with the Visual Assist extension into the
/// IDE's main window (AddIn's constructor, unless DisableVAXWorkarounds is set). Plain stand-in of
/// the host side: that extension is another product inside the host program, so nothing is hooked
/// and no error is reported.
/// </summary>
internal class gd5
{
	static readonly gd5 s_Instance = new gd5();

	public static gd5 c()
	{
		return s_Instance;
	}

	/// <summary>
	/// The error text of a failed install, or null.
	/// </summary>
	public string b(EnvDTE.DTE dte, IntPtr mainWindow)
	{
		return null;
	}
}
