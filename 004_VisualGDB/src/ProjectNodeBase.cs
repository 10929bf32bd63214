/*
 * Builds the tree node for a parsed Vitis target and supplies the settings used to debug it. The
 * node's caption and reference come from the target. Its children are fixed source, header and
 * linker-script folders, followed by resource directories configured for the same target name.
 * PopulateSettings turns the app path, platform file, CPU names, FSBL, PS init script and
 * bitstream into a key/value dictionary. BspLibraryNode specializes the node for BSP libraries and
 * exposes their name, version and location in the property browser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

abstract partial class ProjectNodeBase<TargetType> : TreeNodeBase<TargetType>, IProjectNode, ITargetProvider<ParsedVitisWorkspace.ParsedTarget> where TargetType : ParsedVitisWorkspace.ParsedTarget
{

	public void SetFlagValue(bool show)
	{
		m_ShowImplicitSources = show;
	}

	public LinkerScriptInfo LinkerScript
	{
		get
		{
			var lb = (ParsedVitisWorkspace.ParsedTarget)TargetObject;
			if (lb?.LinkerScript != null)
				return new LinkerScriptInfo(lb.LinkerScript, null);
			// Without a linker script, the default struct is returned rather than null.
			return default(LinkerScriptInfo);
		}
	}

	public string TargetId { get { var lb = (ParsedVitisWorkspace.ParsedTarget)TargetObject; return lb?.UniqueID; } }

	public ParsedVitisWorkspace.ParsedTarget Target => (ParsedVitisWorkspace.ParsedTarget)TargetObject;

	public ProjectNodeBase(ProjectContext context, TargetType target, bool showImplicitSources = true) : base(context, target, showImplicitSources)
	{
		ImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Archive;
	}

	protected override void LoadTargetState(TargetType target)
	{
		Caption = target.Name ?? "???";
		// Targets without a file on disk are referenced by their unique ID instead of a path.
		if (target.FullPath == null)
			EntityReference = new ProjectFileRef(target.UniqueID);
		else
			EntityReference = ProjectFileRef.ParseOrGetFileReference(target.FullPath);
	}

	static void Add(System.Collections.Generic.Dictionary<string, string> ret, string key, string value)
	{
		// A null value is stored as an empty string, and a repeated key overwrites the earlier
		// entry.
		ret[key] = value ?? "";
	}

	public void PopulateSettings(ParsedVitisWorkspace workspace, System.Collections.Generic.Dictionary<string, string> ret)
	{
		var bsp = default(AppSettingsSet);
		// Fields that the reader leaves unset stay null and end up as empty strings through Add.
		ReadSelectedAppPath(workspace, ref bsp);
		Add(ret, "SelectedVitisAppPath", bsp.VitisAppProject);
		Add(ret, "ActiveVitisPlatformFile", bsp.VitisPlatformFile);
		Add(ret, "ApplicationCPUName", bsp.Application);
		Add(ret, "BootloaderCPUName", bsp.Bootloader);
		Add(ret, "VitisFSBLPath", bsp.FSBL);

		// The PS init script key is written only when the platform file exists. If no file in its
		// directory matches the mask, the miss is logged and the key is set to empty.
		if (!string.IsNullOrEmpty(bsp.VitisPlatformFile) && File.Exists(bsp.VitisPlatformFile))
		{
			var init = Directory.GetFiles(Path.GetDirectoryName(bsp.VitisPlatformFile), XilinxRules.Instance.PSInitFileMask).FirstOrDefault();
			if (init == null)
			{
				Tracing.BuildLogger.WriteLine("Could not find any PS init files in " + Path.GetDirectoryName(bsp.VitisPlatformFile));
				init = "";
			}
			Add(ret, "PSUInitializationScript", init);
		}


		string bitstream = WorkspaceContext.VitisSettings.BitstreamFile;
		// A bitstream configured in the settings wins. Otherwise a .bit file with the platform
		// file's name is used if present, so C:/p/board.x gives C:/p/board.bit.
		if (string.IsNullOrEmpty(bitstream) && !string.IsNullOrEmpty(bsp.VitisPlatformFile))
		{
			//Convenience: Automatically locate the bitstream file next to the platform file
			var candidate = Path.ChangeExtension(bsp.VitisPlatformFile, ".bit");
			if (File.Exists(candidate))
				bitstream = candidate;
		}
		WorkspaceContext.NormalizePathToIdealSeparator(ref bitstream);
		Add(ret, "FPGABitstreamFile", bitstream ?? "");
	}

	protected virtual void ReadSelectedAppPath(ParsedVitisWorkspace workspace, ref AppSettingsSet ret)
	{
		// Only the app path is filled here, with backslashes turned into forward slashes;
		// overrides may fill the other fields.
		ret.VitisAppProject = ((ParsedVitisWorkspace.ParsedTarget)TargetObject)?.FullPath?.Replace('\\', '/');
	}

	IItemDescriptor CreateSubdirNode(FolderLocation location, ParsedVitisWorkspace.FolderSnapshot folderSnapshot, FolderFlags ruleSet, ExternalProjectImages.ExternalProjectImageIndex imageIndex, string suppressedCaption = null)
		=> CreateSubfolderNodeFromContainedFolders((TargetContext)TargetObject, location, folderSnapshot, ruleSet, imageIndex, suppressedCaption);

	protected override IEnumerable<IItemDescriptor> BuildChildItems(TargetType target)
	{
		// Resource directories are kept only when their target name equals this target's name, and
		// each resulting filter node is populated before the list is returned.
		var filterNodes = MeldeTia.Tools.DataExtensions.EnsureNotNull(WorkspaceContext.VitisSettings.ProjectModeSettings.ResourceDirectories)
			.Where(MatchesCurrentTarget).Select(CreateFilterNode)
			.ToArray();

		foreach (var f in filterNodes)
			WorkspaceContext.PopulateFileViewFilter<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget>(f, true);

		// WhereNotNull drops any folder node that came back null; the linker-script snapshot is
		// null for targets that are not a ParsedApp.
		return MeldeTia.Tools.DataExtensions.WhereNotNull(new IItemDescriptor[]
			{
				CreateSubdirNode(null, TargetObject.SourceFiles, new FolderItemFactory(FolderItemFactory.RuleSetKind.SourceFiles, this), ExternalProjectImages.ExternalProjectImageIndex.File_CPP, suppressedCaption:   "Source Files"),
				CreateSubdirNode(null, TargetObject.HeaderFiles, new FolderItemFactory(FolderItemFactory.RuleSetKind.IncludeDirs, this), ExternalProjectImages.ExternalProjectImageIndex.File_Header, suppressedCaption: "Header Files"),
				CreateSubdirNode(null,
				(TargetObject as ParsedVitisWorkspace.ParsedApp)?.AllLinkerScripts, new FolderItemFactory(FolderItemFactory.RuleSetKind.LinkerScripts, this),
				ExternalProjectImages.ExternalProjectImageIndex.File_Generic, suppressedCaption: "Linker Scripts"),
			}.Concat(filterNodes));
	}

	bool MatchesCurrentTarget(PhysicalFolderReference pfr)
	{
		// Matching is by exact, case-sensitive name, so targets that share a name share these
		// directories.
		return pfr.TargetName == TargetObject.Name;
	}

	ResourceFolderNode CreateFilterNode(PhysicalFolderReference pfr)
	{
		return new ResourceFolderNode(WorkspaceContext, pfr, (TargetContext)TargetObject) { ImageIndex = ExternalProjectImages.ExternalProjectImageIndex.File_Generic };
	}
}

class BspLibraryNode : ProjectNodeBase<ParsedVitisWorkspace.BSPLibrary>
{
	public BspLibraryNode(ProjectContext context, ParsedVitisWorkspace.BSPLibrary target) : base(context, target, true)
	{
		ImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Archive;
	}

	protected override BrowseNodeBase<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget, ItemOptions, ParsedVitisWorkspace.BSPLibrary>.BrowseAnnotation CreateBrowseObject()
	{
		// Wraps the node in BrowseObjectImpl and annotates it with the overridden property
		// attributes and "Library".
		return new BrowseObjectImpl(this).Annotate(OverridenPropertyAttributes, "Library");
	}

	public class BrowseObjectImpl : BrowseNodeBase<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget, ItemOptions, ParsedVitisWorkspace.BSPLibrary>.BrowseObjectBase<BspLibraryNode>
	{
		public string Name => Object?.Name;
		public string Version => Object?.Version;
		/// <summary>
		/// Location shows the library's base directory; all three properties are null when no
		/// library is attached.
		/// </summary>
		public string Location => Object?.BaseDirectory;

		public BrowseObjectImpl(BspLibraryNode item) : base(item)
		{
		}
	}
}
