/*
 * Resolves GDB session launch options for a Visual Studio project, using the startup project when
 * none is given. If a settings file exists, the options are built from it. Android projects get
 * options that only point at the project file. Otherwise an exception explains why no options
 * could be built.
 */
using System;
using VisualGDB;
using EnvDTE;

internal static class LaunchOptionsResolver
{
	public static GDBSessionLaunchOptions ResolveLaunchOptions(IdeCommandSet ctx, EnvDTE.Project project = null, string debuggerSetup = null)
	{
		return ResolveLaunchOptionsForProject(ctx, ref project, debuggerSetup);
	}
	/// <summary>
	/// The ref parameter returns the project actually used, so a caller that passed null learns
	/// which startup project was chosen.
	/// </summary>
	public static GDBSessionLaunchOptions ResolveLaunchOptionsForProject(IdeCommandSet ctx, ref EnvDTE.Project project, string debuggerSetup = null)
	{
		if (project == null)
			project = ProjectFinder.GetStartupProject(ctx.Dte2);

		if (project == null)
			throw new Exception("Failed to determine the startup project");

		var file = ProjectFinder.GetProjectSettingsFile(project, false, null);

		GDBSessionLaunchOptions result = null;
		// An existing settings file is checked first. Android is then matched by project type or
		// by a case-insensitive .androidproj extension. The remaining branches only choose the
		// error message.
		if (!string.IsNullOrEmpty(file.SettingsFile) && System.IO.File.Exists(file.SettingsFile))
			result = new GDBSessionLaunchOptions(LaunchOptionsFactory.CreateProjectContext(ctx.WrapProject(project, true), SettingsLoader.LoadSettings(ProjectDescriptor.ToSettingsFileInfo(file))))
			{
				MainSettingsFile = ProjectDescriptor.ToSettingsFileInfo(file),
			};
		else if (file.ProjectType == "Android")
			result = new GDBSessionLaunchOptions()
			{
				ExternalAndroidProjectFile = project.FullName
			};
		else if (project.FullName != null && StringComparer.InvariantCultureIgnoreCase.Compare(System.IO.Path.GetExtension(project.FullName), ".androidproj") == 0)
			result = new GDBSessionLaunchOptions()
			{
				ExternalAndroidProjectFile = project.FullName
			};
		else if (file.SettingsFile == null)
			throw new Exception("Cannot find a VisualGDB-based project.\n Please create a project with VisualGDB wizard and set it as a startup project.");
		else if (!System.IO.File.Exists(file.SettingsFile))
			throw new Exception(file.SettingsFile + " does not exist!");
		else
			throw new Exception("Unexpected error while locating launch options");
		// Every branch that does not throw has set result, so the debugger setup name, null
		// included, is applied to any kind of options.
		result.DebuggerSetupName = debuggerSetup;

		return result;
	}
}
