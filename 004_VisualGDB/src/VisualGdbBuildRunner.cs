/*
 * Builds a VisualGDB project, trying an inline build through InlineBuilder first and falling back
 * to a ProjectBuilder. The constructor picks the log sink, using a console sink when none is
 * given. It creates the inline client unless inline building is disabled. BuildProject resolves
 * launch info and loads project settings, returning false if either fails. It then decides whether
 * inline building is allowed. Any exception from the inline attempt is logged and the normal build
 * runs instead.
 */
#region Imports

using System;
using System.IO;
using VisualGDBExtensibility;
using System.Linq;
using System.Configuration;

#endregion

class VisualGdbBuildRunner
{
	/// <summary>
	/// Builds the given project using the VisualGDB build tools.
	/// </summary>
	public bool BuildProject(string projectFile, VisualGDBExtensibility.BuildMode mode, ProjectBuilder.BuildSettings buildSettings, string configuration = null, bool option = false)
	{
		ProjectBuilder.ProjectLaunchInfo settings = null;
		try
		{
			// A .vgdbsettings file with an inline build mode is used directly; anything else is
			// resolved through CommandLineProjectResolver.
			if (projectFile.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase) && IsInlineMode(mode))
				settings = new ProjectBuilder.ProjectLaunchInfo { SettingsFile = projectFile, BuildSettings = buildSettings };
			else
				settings = CommandLineProjectResolver.ResolveProject(projectFile, buildSettings);
			// The configuration override applies whichever way the launch info was obtained.
			if (configuration != null)
				settings.BuildSettings.Configuration = configuration;
		}
		catch (Exception ex)
		{
			Log("Failed to extract VisualGDB settings file name from project name: " + ex.Message);
			return false;
		}

		var projectSettings = VisualGDB.VisualGDBProjectSettings2.Load(new VisualGDB.ProjectSettingsFileInfo(settings.SettingsFile, settings.ProjectFile));
		if (projectSettings == null)
		{
			Log("Cannot load project settings from " + settings.SettingsFile + ".");
			return false;
		}

		bool canBuildInline;
		// Inline building is always allowed unless this variable is exactly "1", in which case the
		// project settings decide.
		if (Environment.GetEnvironmentVariable("VISUALGDB_PRE_DOTNET4") != "1")
			canBuildInline = true;
		else canBuildInline = ConfigurationLocator.SupportsInlineBuild(projectSettings);

		if (m_coreBuildClient != null & canBuildInline)
			try
			{
				if (Diagnostics4.VerboseLogging)
					Log("VisualGDB: " + string.Format("Attempting inline build ({0})...", mode));
				// A false result from the inline build is returned as is; only an exception leads
				// to the normal build.
				return m_coreBuildClient.Build(mode, settings, m_logLineSink);
			}
			catch (InlineBuildPipes.PipeConnectionException)
			{
				Log("Inline build failed - cannot connect to pipe. Doing a normal build...");
			}
			catch (Exception ex)
			{
				Log("Inline build failed - " + ex.Message + ". Doing a normal build...");
			}

		// The builder is disposed once Build returns or throws.
		using (var builder = new ProjectBuilder(projectSettings, settings, m_logLineSink, mode, 0, option))
		{
			return builder.Build(mode);
		}
	}

	/// <summary>
	/// Modes whose numeric value lies from 6 to 11 inclusive count as inline, e.g. 5 gives false
	/// and 11 gives true.
	/// </summary>
	public static bool IsInlineMode(VisualGDBExtensibility.BuildMode mode)
	{
		int value = (int)mode;
		if (value >= 6 && value <= 11)
			return true;
		return false;
	}

	InlineBuilder m_coreBuildClient;

	private VisualGDB.Builder.IFormattedBuildLogLineSink m_logLineSink;

	public VisualGdbBuildRunner(int builderId, bool disableInlineBuild, VisualGDB.Builder.IFormattedBuildLogLineSink logSink)
	{
		m_logLineSink = logSink ?? new BuildLogSinks.ConsoleBuildLogSink();
		if (!disableInlineBuild)
			m_coreBuildClient = InlineBuilder.Create(builderId);
	}

	/// <summary>
	/// Messages go to the same sink that receives the build output.
	/// </summary>
	void Log(string message)
	{
		LogWriter.WriteMessage(m_logLineSink, message);
	}
}
