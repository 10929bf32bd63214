/*
 * Builds the embedded project subsystem from project settings of the embedded settings type,
 * handing them to a BspContext. It also decides whether a project has an embedded profile that
 * names a test framework, and lists the resolvers that check imported projects, packages, test
 * frameworks and toolchain profiles. Conversion ignores its input, and upgrades are never reported
 * as needed.
 */
using BSPEngine;
using System;
using VisualGDBExtensibility;

internal class EmbeddedProjectSubsystemDescriptor : IProjectSubsystem, IConverterInfo, ISubsystemProvider, ISettingsResolver
{
    public ISubsystem CreateSubsystem(ProjectContext4 context, ContextFlags buildContext)
    {
        VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings settings = context.ProjectSettings.Project as VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings;
        // Settings of any other type are rejected with an exception instead of yielding a
        // subsystem.
        if (settings == null)
            throw new Exception("Invalid VisualGDB settings - expected " + typeof(VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings).Name);
        return new BspContext(context, settings, buildContext);
    }

    public string Name
    {
        get { return "com.visualgdb.project.embedded"; }
    }

    public Type[] SupportedTypes
    {
        get { return new Type[] { typeof(VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings) }; }
    }

    public Type ResultType
    {
        get { return null; }
    }

    public object Convert(object obj)
    {
        // The input object is not read, so every conversion returns fresh default settings.
        return new VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings();
    }

    public bool NeedsUpgrade(object obj)
    {
        return false;
    }

    public bool HasEmbeddedProfile(VisualGDB.VisualGDBProjectSettings2 projectSettings)
    {
        string profileFile = ((object)projectSettings.Project as VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings)?.EmbeddedProfileFile;
        // With no profile file, including when the settings are of another type and the cast gives
        // null, only a saved file ending in ".vgdbcmake" counts as having a profile.
        if (profileFile == null)
        {
            string extProjectName = projectSettings.SavedFileName;
            if (extProjectName?.EndsWith(".vgdbcmake") == true) return true;

            return false;
        }
        // The profile path is taken relative to the directory of the saved project file.
        VisualGDB.Backend.Subsystems.Project.EmbeddedProfile profile = XmlTools.LoadObject<VisualGDB.Backend.Subsystems.Project.EmbeddedProfile>(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(projectSettings.SavedFileName), profileFile), new Type[0]);

        // A loaded profile counts only when its test framework ID is non-empty.
        if (string.IsNullOrEmpty(profile.TestFrameworkID))
            return false;
        return true;
    }

    public IResolver2[] ResolveSettings(VisualGDB.VisualGDBProjectSettings2 project)
    {
        return new IResolver2[] {
            new ImportedProjectSynchronizer(), new EmbeddedPackageCheck(), new TestFrameworkCheck(), new ToolchainProfileCheck(),
        };
    }
}
