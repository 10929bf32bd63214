using System;

/// <summary>
/// Process-wide switches for extra output: verbose logging (/v, VISUALGDB_VERBOSE_OUTPUT=1 or the
/// settings field that BoolFieldSerializer writes) and diagnostic mode (/diag or
/// VISUALGDB_SHOW_DIAGNOSTIC_OUTPUT=1), in which rewritten files keep their previous version.
/// </summary>
internal static class Diagnostics4
{
	static bool s_Verbose;
	static bool s_VerboseFromCommandLine;
	static bool s_Diagnostic;

	public static bool VerboseLogging => s_Verbose;

	/// <summary>
	/// Diagnostic mode: files that are saved over keep their old contents as "&lt;path&gt;.old".
	/// </summary>
	public static bool c => s_Diagnostic;

	public static void b(bool diagnosticMode)
	{
		s_Diagnostic = diagnosticMode;
	}

	/// <summary>
	/// A value given on the command line is not undone by a settings value written later.
	/// </summary>
	public static void SetEnabled(bool verbose, bool fromSettings)
	{
		if (fromSettings && s_VerboseFromCommandLine)
			return;
		if (!fromSettings)
			s_VerboseFromCommandLine = true;
		s_Verbose = verbose;
	}

	/// <summary>
	/// Applies the environment variables that the usage text names.
	/// </summary>
	public static void j()
	{
		if (Environment.GetEnvironmentVariable("VISUALGDB_VERBOSE_OUTPUT") == "1")
			SetEnabled(true, false);
		if (Environment.GetEnvironmentVariable("VISUALGDB_SHOW_DIAGNOSTIC_OUTPUT") == "1")
			b(true);
	}
}
