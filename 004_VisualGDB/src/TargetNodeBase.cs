/*
 * Base for tree nodes that wrap a parsed Vitis target. Each node shows the target's name, has a
 * location from its full path or unique ID, and exposes the target, its ID and its linker script.
 * CollectBuildVariables fills a dictionary of named string variables from paths that FillBuildInfo
 * supplies, which subclasses can override. It also adds a PS init script and an FPGA bitstream
 * found on disk. Children are three fixed folders for sources, headers and linker scripts,
 * followed by resource folders configured for a target of the same name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

internal abstract partial class TargetNodeBase<TargetType> : BackendItemBase<TargetType>, IBrowseNode, bp2<VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget> where TargetType : VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget
{
	public void SetEnabled(bool enabled)
	{
		g_2 = enabled;
	}

	public VisualGDB.Backend.Subsystems.LinkerScriptInfo LinkerScript
	{
		get
		{
			// The type pattern fails for both a null target and a null script, and either case
			// returns a default LinkerScriptInfo.
			if (((VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget)clf)?.LinkerScript is string linkerScript)
			{
				return new VisualGDB.Backend.Subsystems.LinkerScriptInfo(linkerScript, null);
			}
			return default(VisualGDB.Backend.Subsystems.LinkerScriptInfo);
		}
	}

	public string TargetId => ((VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget)clf)?.UniqueID;

	public VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget Target => (VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget)clf;

	public TargetNodeBase(BackendContext parent, TargetType target, bool flag = true)
		: base(parent, target, flag)
	{
		l_2 = ImageCatalog.ImageIndex.Archive;
	}

	protected override void UpdateFromTarget(TargetType target)
	{
		p1 = target.Name ?? "???";
		d_4 = ((target.FullPath == null) ? new NodeLocation(target.UniqueID) : NodeLocation.i(target.FullPath));
	}

	private static void SetVariable(System.Collections.Generic.Dictionary<string, string> variables, string name, string value)
	{
		// Null is stored as "". The indexer overwrites an existing key, so each call leaves the
		// name present with a non-null value.
		variables[name] = value ?? "";
	}

	public void CollectBuildVariables(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace workspace, System.Collections.Generic.Dictionary<string, string> variables)
	{
		BuildPaths paths = default(BuildPaths);
		// The base FillBuildInfo sets only b. Fields a subclass leaves unset stay null and become
		// "" in the dictionary.
		FillBuildInfo(workspace, ref paths);
		TargetNodeBase<TargetType>.SetVariable(variables, "SelectedVitisAppPath", paths.b);
		TargetNodeBase<TargetType>.SetVariable(variables, "ActiveVitisPlatformFile", paths.c);
		TargetNodeBase<TargetType>.SetVariable(variables, "ApplicationCPUName", paths.e);
		TargetNodeBase<TargetType>.SetVariable(variables, "BootloaderCPUName", paths.d);
		TargetNodeBase<TargetType>.SetVariable(variables, "VitisFSBLPath", paths.a);
		// The PS init script is looked up only when the platform file is set and exists. The first
		// file matching the mask in its directory is used. If none is found, the method logs and
		// stores "". If there is no platform file, this variable is not written at all.
		if (!string.IsNullOrEmpty(paths.c) && File.Exists(paths.c))
		{
			string psInitFile = Directory.GetFiles(Path.GetDirectoryName(paths.c), VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxRules.Instance.PSInitFileMask).FirstOrDefault();
			if (psInitFile == null)
			{
				Logger.n.b("Could not find any PS init files in " + Path.GetDirectoryName(paths.c));
				psInitFile = "";
			}
			TargetNodeBase<TargetType>.SetVariable(variables, "PSUInitializationScript", psInitFile);
		}
		string bitstreamFile = base.x.h2.BitstreamFile;
		// The configured bitstream wins. Otherwise a file next to the platform file with its
		// extension replaced is used if it exists, for example dir/p.ext becomes dir/p.bit.
		if (string.IsNullOrEmpty(bitstreamFile) && !string.IsNullOrEmpty(paths.c))
		{
			string path = Path.ChangeExtension(paths.c, ".bit");
			if (File.Exists(path))
			{
				bitstreamFile = path;
			}
		}
		// The path is passed by ref, so m can replace it before it is stored.
		base.x.m(ref bitstreamFile);
		TargetNodeBase<TargetType>.SetVariable(variables, "FPGABitstreamFile", bitstreamFile ?? "");
	}

	protected virtual void FillBuildInfo(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace workspace, ref BuildPaths paths)
	{
		// Backslashes become forward slashes, for example C:\ws\app becomes C:/ws/app. The value
		// is null when the target or its path is null.
		paths.b = ((VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget)clf)?.FullPath?.Replace('\\', '/');
	}

	private ChildNode CreateFolder(ItemOwner owner, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.FolderSnapshot snapshot, ContentFilter filter, ImageCatalog.ImageIndex icon, string title = null)
	{
		return BackendItemBase<TargetType>.CreateFolderItem((TargetNode)clf, owner, snapshot, filter, icon, title);
	}

	protected override System.Collections.Generic.IEnumerable<ChildNode> GetChildObjects(TargetType target)
	{
		// Only resource directories whose TargetName equals this target's Name are used. Each one
		// is wrapped in a FolderItem with a generic file icon.
		FolderItem[] resourceFolders = (from s in base.x.h2.ProjectModeSettings.ResourceDirectories.EnsureNotNull()
					  where s.TargetName == clf.Name
					  select s).Select(delegate (VisualGDB.ExternalProjectSubsystems.PhysicalFolderReference s)
					  {
						  FolderItem folder = new FolderItem(x, s, (TargetNode)clf);
						  ((BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget>.FolderNodeBase)folder).b = ImageCatalog.ImageIndex.File_Generic;
						  return folder;
					  })
					  .ToArray();
		foreach (FolderItem folder in resourceFolders)
		{
			// Each resource folder is passed to b3 with true before the folders are returned.
			base.x.b3<BackendContext, ImageCatalog.ImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget>(folder, true);
		}
		// The three fixed folders come first, in this order. The linker scripts folder gets a null
		// snapshot when the target is not a ParsedApp. WhereNotNull drops any null entries from
		// the combined sequence.
		return new ChildNode[3]
		{
			CreateFolder(null, clf.SourceFiles, new FileGroupSource(FileGroupSource.FileGroupKind.c, this), ImageCatalog.ImageIndex.File_CPP, "Source Files"),
			CreateFolder(null, clf.HeaderFiles, new FileGroupSource(FileGroupSource.FileGroupKind.d, this), ImageCatalog.ImageIndex.File_Header, "Header Files"),
			CreateFolder(null, (clf as VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp)?.AllLinkerScripts, new FileGroupSource(FileGroupSource.FileGroupKind.a, this), ImageCatalog.ImageIndex.File_Generic, "Linker Scripts")
		}.Concat(resourceFolders).WhereNotNull();
	}
}
