using VisualGDB.Backend.Subsystems.Build.QMake;
using ZalmeZa.Commands;

/// <summary>
/// Plug-in for the QMake build subsystem, in which qmake writes the project's Makefile from its
/// .pro file and make builds it, with the qmake variables of each configuration in a file of its
/// own.
/// </summary>
internal class QMakeBuildSubsystemPlugin : IPathResolver2, IConverterInfo, IBuildSubsystemPlugin
{
	public const string PluginId = "com.visualgdb.build.qmake";

	/// <summary>
	/// Accepts only QMakeBuildSubsystemSettings; any other settings type, or null, throws.
	/// </summary>
	public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
	{
		var settings = context.Configuration.Build as QMakeBuildSubsystemSettings;
		if (settings == null)
			throw new System.Exception("Invalid VisualGDB settings - expected " + typeof(QMakeBuildSubsystemSettings).Name);
		return new QMakeBuildSubsystemBase(context, settings, subsystem);
	}

	public string Name => PluginId;

	public System.Type[] SupportedTypes => new System.Type[] { typeof(QMakeBuildSubsystemSettings) };

	public System.Type ResultType => null;

	public object Convert(object source)
	{
		return new QMakeBuildSubsystemSettings();
	}

	/// <summary>
	/// qmake writes the Makefile in the build directory; the configuration's qmake variables are
	/// in the .pro file named after it; the toolchain is the configuration's.
	/// </summary>
	public VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase CreateSettings(ProjectConfiguration configuration, BuildTarget3 target, VisualGDB.Interfaces.Plugins.IMakeConfiguration makeConfiguration)
	{
		return new QMakeBuildSubsystemSettings
		{
			ToolchainID = configuration.ToolchainID,
			MakeFilePathRelativeToSourceDir = "Makefile",
			MakeConfigurationName = QMakeBuildSubsystemBase.ToProFileName(configuration.Configuration.ConfigurationName),
			QMakeCommand = new CommandLineAction { Command = "qmake", WorkingDirectory = "$(BuildDir)" },
			MakeCommandTemplate = new CommandLineAction { Command = "make" },
		};
	}

	public string Description => "VisualGDB will run qmake to make the Makefile of your Qt project, then build it with make; the qmake variables of each configuration are kept in a file of its own that the VisualGDB Project Properties edit.";

	public override string ToString()
	{
		return "QMake";
	}
}
