using System;

/// <summary>
/// Process-wide output switches: verbose build output (/v, VISUALGDB_VERBOSE_OUTPUT=1, the IDE's
/// verbose-output setting), diagnostic output (/diag, VISUALGDB_SHOW_DIAGNOSTIC_OUTPUT=1) and
/// makefile backups (a rewritten makefile keeps its previous version as "&lt;path&gt;.old").
/// </summary>
internal static class Diagnostics4
{
	static bool s_Verbose;
	static bool s_VerboseFromCommandLine;
	static bool s_DiagnosticOutput;
	static bool s_MakefileBackups = true;

	public static bool VerboseLogging => s_Verbose;

	/// <summary>
	/// Whether the internal diagnostic log is echoed to the console.
	/// </summary>
	public static bool ShowDiagnosticOutput => s_DiagnosticOutput;

	/// <summary>
	/// Whether makefiles that are saved over keep their old contents.
	/// </summary>
	public static bool KeepMakefileBackups => s_MakefileBackups;

	public static void SetShowDiagnosticOutput(bool showDiagnosticOutput)
	{
		s_DiagnosticOutput = showDiagnosticOutput;
	}

	/// <summary>
	/// A value given on the command line is not undone by a settings value applied later.
	/// </summary>
	public static void EnableVerboseOutput(bool verbose, bool fromSettings)
	{
		if (fromSettings && s_VerboseFromCommandLine)
			return;
		if (!fromSettings)
			s_VerboseFromCommandLine = true;
		s_Verbose = verbose;
	}

	public static void EnableMakefileBackups(bool enabled, bool fromSettings)
	{
		s_MakefileBackups = enabled;
	}

	/// <summary>
	/// Applies the environment variables that the usage text names.
	/// </summary>
	public static void j()
	{
		if (Environment.GetEnvironmentVariable("VISUALGDB_VERBOSE_OUTPUT") == "1")
			EnableVerboseOutput(true, false);
		if (Environment.GetEnvironmentVariable("VISUALGDB_SHOW_DIAGNOSTIC_OUTPUT") == "1")
			SetShowDiagnosticOutput(true);
	}
}
