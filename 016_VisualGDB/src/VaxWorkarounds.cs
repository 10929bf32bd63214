using System;

/// <summary>
/// Installs the workaround for the compatibility issues with the Visual Assist extension into the
/// IDE's main window (AddIn's constructor, unless DisableVAXWorkarounds is set). Plain stand-in of
/// the host side: that extension is another product inside the host program, so nothing is hooked
/// and no error is reported.
/// </summary>
internal class VaxWorkarounds
{
	static readonly VaxWorkarounds s_Instance = new VaxWorkarounds();

	public static VaxWorkarounds GetInstance()
	{
		return s_Instance;
	}

	/// <summary>
	/// The error text of a failed install, or null.
	/// </summary>
	public string Install(EnvDTE.DTE dte, IntPtr mainWindow)
	{
		return null;
	}
}
