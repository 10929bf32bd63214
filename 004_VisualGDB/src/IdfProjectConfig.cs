using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.CMakeClient;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;

/// <summary>
/// An ESP-IDF CMake project's structure as its last model update found it: the build, source and
/// ESP-IDF directories, the sdkconfig file with its values, the flasher arguments, the executable
/// that the build makes and the main component (where the user's sources are), the targets
/// grouped as the project tree shows them (ESP-IDF components, the project's own components,
/// other targets) and the SPIFFS images by name.
/// </summary>
internal class IdfProjectConfig
{
	public string BuildDirectory;
	public string SourceDirectory;
	public string IdfPath;

	/// <summary>
	/// The full path of the sdkconfig file (project_description.json's config_file) and its values.
	/// </summary>
	public string SdkConfigPath;
	public SdkConfigFile SdkConfig;

	public ESPIDFProjectDescription Description;
	public EspIdfCMakeProjectModel.ESPIDFFlasherArgs FlasherArgs;

	/// <summary>
	/// The project's EXECUTABLE target; edits and source lookups aimed at it go to MainComponent.
	/// </summary>
	public ProjectModel2.ProjectTarget ExecutableTarget;
	public ProjectModel2.ProjectTarget MainComponent;

	public readonly ComponentInfo IdfComponents = new ComponentInfo("ESP-IDF Components", TargetType.IDFComponent);
	public readonly ComponentInfo UserComponents = new ComponentInfo("Components", TargetType.CustomComponent);
	public readonly ComponentInfo OtherTargets = new ComponentInfo("Targets", TargetType.OtherTarget);

	/// <summary>
	/// The SPIFFS images (spiffs_create_partition_image), by the image (partition) name.
	/// </summary>
	public readonly Dictionary<string, BuildProject> Projects = new Dictionary<string, BuildProject>();

	/// <summary>
	/// Every component: the main one, the project's own and those of ESP-IDF.
	/// </summary>
	public IEnumerable<ProjectModel2.ProjectTarget> Components => new[] { MainComponent }.Where(t => t != null).Concat(UserComponents.Targets).Concat(IdfComponents.Targets);

	/// <summary>
	/// The tree nodes shown above the executable's own children: the sdkconfig file and the
	/// project's components; the other targets follow them.
	/// </summary>
	public IIdentifiable SdkConfigNode => SdkConfigPath == null ? null : new SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode(new FolderInfo(SourceDirectory, PathKind.Directory).CreateEntry(SdkConfigPath), null) { kind = CMakeImageIndex.File_Generic };
	public IIdentifiable ComponentsNode => UserComponents;
	public IIdentifiable ExtrasNode => OtherTargets;
}
