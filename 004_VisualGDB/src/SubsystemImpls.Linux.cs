/*
 * Plugs Linux projects into the project subsystem framework: it advertises the Linux settings
 * type, converts any input into default Linux settings, supplies toolchain and test-framework
 * resolvers, and creates the Linux subsystem from a project context.
 */
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Project;

class LinuxProjectSubsystemFactory : IProjectSubsystem, IConverterInfo, ISettingsResolver
{

    public string Name
    {
        get { return "com.visualgdb.project.linux"; }
    }

    public Type[] SupportedTypes
    {
        get
        {
            return new Type[] { typeof(LinuxProjectSubsystemSettings) };
        }
    }

    public Type ResultType
    {
        get { return null; }
    }

    public object Convert(object a_Locals)
    {
        // The argument is ignored, so every conversion yields fresh default settings.
        return new LinuxProjectSubsystemSettings();
    }

    public bool CanHandleSettings(object a_Config)
    {
        return true;
    }

    public IResolver2[] ResolveSettings(VisualGDBProjectSettings2 a_Config)
    {
        return new IResolver2[] { new ToolchainRepairCheck(), new TestFrameworkCheck() };
    }   

    public ISubsystem CreateSubsystem(ProjectContext4 a_Context, ContextFlags a_BuildContext)
    {
        LinuxProjectSubsystemSettings linux = a_Context.Configuration.Project as LinuxProjectSubsystemSettings;
        // A null or non-Linux project setting stops creation with an exception naming the expected
        // type.
        if (linux == null)
            throw new Exception("Invalid VisualGDB settings - expected " + typeof(LinuxProjectSubsystemSettings).Name);

        return new LinuxProjectSubsystem(a_Context, linux);
    }
}
