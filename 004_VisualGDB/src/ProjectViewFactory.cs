/*
 * Turns parsed Vitis workspace objects and folder and file nodes into view items by testing the
 * item's runtime type against a fixed sequence of `as` casts and returning the view for the first
 * match. Every view gets the project, and the source-folder, source-file and system-apps views
 * also get this factory. Anything unrecognised yields null.
 */
#pragma warning disable 1591

using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

internal class ProjectViewFactory : IProjectAnalyzer<XilinxVitisProject>
{
	/// <summary>
	/// Order matters: if an item matches more than one check, the earlier check decides which view
	/// is built.
	/// </summary>
	public AnalysisResult Analyze(XilinxVitisProject project, IIdentifiable item)
	{
		ParsedVitisWorkspace workspace = item as ParsedVitisWorkspace;
		if (workspace != null)
			return new VitisWorkspaceItem(project, workspace);

		ParsedVitisWorkspace.ParsedPlatform platform = item as ParsedVitisWorkspace.ParsedPlatform;
		if (platform != null)
			return new VitisPlatformItem(project, platform);

		ParsedVitisWorkspace.DomainGroup domainGroup = item as ParsedVitisWorkspace.DomainGroup;
		if (domainGroup != null)
			return new CpuItem(project, domainGroup);

		ParsedVitisWorkspace.Domain domain = item as ParsedVitisWorkspace.Domain;
		if (domain != null)
			return new DomainItem(project, domain);

		ParsedVitisWorkspace.BSPLibrary library = item as ParsedVitisWorkspace.BSPLibrary;
		if (library != null)
			return new BspLibraryFolder(project, library);

		ParsedVitisWorkspace.ParsedApp app = item as ParsedVitisWorkspace.ParsedApp;
		if (app != null)
			return new AppView(project, app);

		ParsedVitisWorkspace.SpecialApp specialApp = item as ParsedVitisWorkspace.SpecialApp;
		if (specialApp != null)
			return new SpecialAppTarget(project, specialApp);

		ChildFolderNode folder = item as ChildFolderNode;
		if (folder != null)
			return new AppSourcesFolder(project, this, folder);

		// Only nodes of this exact closed generic type match, so file nodes built with other type
		// arguments fall through to the later checks.
		SourceNodeBase<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget>.FileNode file =
			item as SourceNodeBase<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget>.FileNode;
		if (file != null)
			return new AppSourceItem(project, file, this);

		FolderModel folderModel = item as FolderModel;
		if (folderModel != null)
			return new SystemAppsFolder(project, folderModel, this);

		SystemNode system = item as SystemNode;
		if (system != null)
			return new SystemProjectItem(project, system);

		ImportedAppModel importedApp = item as ImportedAppModel;
		if (importedApp != null)
			return new ImportedAppTarget(project, importedApp);

		// A null item also ends here, because `as` on null gives null and fails every check.
		return null;
	}
}
