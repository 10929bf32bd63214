using System;
using System.IO;
using System.Xml.Serialization;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// The CMake build configuration of one project configuration (CMakeBuildSubsystem.GetCompilerInfo):
/// the type of its main target. All configurations build the same CMakeLists.txt and toolchain
/// file, so a copy is only a configuration with a build directory of its own, and there is no
/// configuration file to remove.
/// </summary>
internal class CMakeTargetCompilerInfo : CompilerInfo
{
	readonly CMakeBuildSubsystemSettings _Settings;
	readonly ProjectTargetType _TargetType;
	readonly string _ConfigurationName;
	readonly string _ProjectDirectory;

	public CMakeTargetCompilerInfo(CMakeProjectProvider provider, CMakeBuildSubsystemSettings settings, ProjectTargetType targetType, string configurationName, string projectDirectory)
	{
		Provider = provider;
		_Settings = settings;
		_TargetType = targetType;
		_ConfigurationName = configurationName;
		_ProjectDirectory = projectDirectory;
	}

	/// <summary>
	/// The project's CMakeLists.txt, which the configurations share.
	/// </summary>
	public CMakeProjectProvider Provider { get; }

	public ProjectTargetType TargetType => _TargetType;

	public bool SupportsCopy => true;

	public bool SupportsRemove => false;

	/// <summary>
	/// The settings of this configuration, building into a directory named after the new
	/// configuration (spaces become underscores, as for a new project's configurations).
	/// </summary>
	public BuildSubsystemSettingsBase CopyConfiguration(string newFileName, IProjectEditContext context)
	{
		var serializer = new XmlSerializer(typeof(object), VisualGDBProjectSettings2.SerializationTypes);
		CMakeBuildSubsystemSettings copy;
		using (var ms = new MemoryStream())
		{
			serializer.Serialize(ms, _Settings);
			ms.Position = 0;
			copy = (CMakeBuildSubsystemSettings)serializer.Deserialize(ms);
		}
		copy.BinaryDirectory = newFileName.Replace(' ', '_');
		return copy;
	}

	public void RemoveConfigurationFile(IProjectEditContext context)
	{
		throw new NotSupportedException("The configuration " + _ConfigurationName + " of " + _ProjectDirectory + " has no CMake file of its own");
	}
}
