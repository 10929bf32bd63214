using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Subsystems.Build.CMake;
using ZalmeZa.CodeModel;

/// <summary>
/// A BSP of an embedded CMake project as the project tree groups it (ProjectTreeBuilder makes one
/// for each BSP target, BspCMakeProject's node factory shows it as a BspProjectNode): the BSP
/// target, named by its alias, and the framework targets that use it. The targets it holds take
/// it as their virtual folder, so they are shown under the BSP instead of at the top of the tree;
/// a virtual folder of the project lists the group under FolderName.
/// </summary>
internal class BspTargetGroup : VirtualFolderObject, IIdentifiable, IFolderItem
{
	public readonly ProjectModel2.ProjectTarget Target;
	public readonly ProjectModel2.ProjectTarget[] Targets;

	/// <summary>
	/// The BSP is a library BSP shown as part of the one project that uses it.
	/// </summary>
	public bool IsMergedWithProject;

	public BspTargetGroup(CMakeBuildSubsystemSettings.VirtualProjectItemFolder folder, ProjectModel2.ProjectTarget target, IEnumerable<ProjectModel2.ProjectTarget> frameworks)
		: base(folder, null)
	{
		Target = target;
		Targets = frameworks.ToArray();
	}

	/// <summary>
	/// The name of the BSP target, which the find_bsp statement's alias gives it.
	/// </summary>
	public string Alias => Target.RawModel.name;

	public new string UniqueID => "bsp:" + Alias;

	public string FolderName => UniqueID;

	string IFolderItem.Item => FolderName;
}
