/*
 * Base tree node for Vitis build targets. It shows a target's source, header and linker-script
 * folders plus user resource directories, and turns the target into transient variables for build
 * and debug. WriteSettings fills a VitisProjectConfig through the virtual FillSettings, which
 * subclasses extend. It then writes each field, the PS init script and the bitstream path into the
 * variable dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;

abstract partial class TargetItemBase<TargetType> : SnapshotNodeBase<TargetType>, IImportable, IProjectProvider<ParsedTarget> where TargetType : ParsedTarget
{
	public void SetIsEnabled(bool value)
	{
		IsEnabled = value;
	}

	/// <summary>
	/// Yields a LinkerScriptInfo only when the target has a linker script string; otherwise returns
	/// the default value.
	/// </summary>
	public LinkerScriptInfo LinkerScript => (CurrentItem as ParsedTarget)?.LinkerScript is string s ? new LinkerScriptInfo(s, null) : default(LinkerScriptInfo);

	public string UniqueId => (CurrentItem as ParsedTarget)?.UniqueID;
	public ParsedTarget Target => (ParsedTarget)CurrentItem;
	public TargetItemBase(VitisProject ui, TargetType ti, bool generatorItems = true) : base(ui, ti, generatorItems)
	{
		ImageIndex = TreeIcons.ImageIndex.Archive;
	}
	protected override void InitializeFromTarget(TargetType ti)
	{
		{
			DisplayName = ti.Name ?? "???";
		}
		if(ti.FullPath == null)
			StateKey = new DefaultSettings(ti.UniqueID);
		else
			StateKey = DefaultSettings.FromPath(ti.FullPath);
	}
	/// <summary>
	/// Null values are stored as empty strings, so each written key always has a string value.
	/// </summary>
	static void SetVar(Dictionary<string, string> vars, string key, string value)
	{
		vars[key] = value ?? "";
	}
	public void WriteSettings(ParsedVitisWorkspace pws, Dictionary<string, string> transientVariables)
	{
		VitisProjectConfig config;
		// Fields that FillSettings leaves unset keep their default, which SetVar then writes as an
		// empty string.
		config = default(VitisProjectConfig);
		FillSettings(pws, ref config);
		SetVar(transientVariables, "SelectedVitisAppPath", config.ActiveApp);
		SetVar(transientVariables, "ActiveVitisPlatformFile", config.ActivePlatform);
		SetVar(transientVariables, "ApplicationCPUName", config.ActiveAppCPU);
		SetVar(transientVariables, "BootloaderCPUName", config.ActiveBootloaderCPU);

		SetVar(transientVariables, "VitisFSBLPath", config.ActiveFSBLPath);
		string initScript;
		// The init script variable is set only when the platform file exists. The first file in
		// its directory that matches the PS init mask is used; if none matches, a warning is
		// logged and an empty string is written.
		if(!string.IsNullOrEmpty(config.ActivePlatform) && File.Exists(config.ActivePlatform))
		{
			initScript = Directory.GetFiles(Path.GetDirectoryName(config.ActivePlatform), XilinxRules.Instance.PSInitFileMask).FirstOrDefault();
			if(initScript == null)
			{
				ApplicationLog.Instance.LogWarning("Could not find any PS init files in " + Path.GetDirectoryName(config.ActivePlatform));
				initScript = "";
			}
			SetVar(transientVariables, "PSUInitializationScript", initScript);
		}

		string bitstreamFile = Project.Settings.BitstreamFile;
		// A bitstream set in project settings wins. Otherwise a .bit file next to the platform is
		// used if present; for example, platform C:/hw/top.xsa gives candidate C:/hw/top.bit.
		if(string.IsNullOrEmpty(bitstreamFile) && !string.IsNullOrEmpty(config.ActivePlatform))
		{
			string candidate = Path.ChangeExtension(config.ActivePlatform, ".bit");
			if(File.Exists(candidate))
				bitstreamFile = candidate;
		}

		Project.ResolvePath(ref bitstreamFile);

		SetVar(transientVariables, "FPGABitstreamFile", bitstreamFile ?? "");
	}
	protected virtual void FillSettings(ParsedVitisWorkspace pws, ref VitisProjectConfig config)
	{
		// Backslashes become forward slashes, so C:\ws\app\app.prj is written as
		// C:/ws/app/app.prj.
		config.ActiveApp = (CurrentItem as ParsedTarget)?.FullPath?.Replace('\\','/');
	}

	ProjectItem Child(PathResolver root, FolderSnapshot sourceFiles, ItemReferenceFilter filter, TreeIcons.ImageIndex imageIndex, string altName = null)
	{
		return CreateNode((IWorkspaceElement)CurrentItem, root, sourceFiles, filter, imageIndex, altName);
	}

	protected override IEnumerable<ProjectItem> GetChildItems(TargetType ti)
	{
		// Resource directories are matched to this target by name and force-scanned here, then
		// appended after the three fixed folders.
		var sourceDirs = Project.Settings.ProjectModeSettings.ResourceDirectories.EnsureNotNull().Where(d => d.TargetName == CurrentItem.Name).Select(d => new FolderItem(Project, d, (IWorkspaceElement)CurrentItem){ForcedImageIndex = TreeIcons.ImageIndex.File_Generic}).ToArray();
		foreach(var child in sourceDirs)
			Project.ForceScan<VitisProject, TreeIcons.ImageIndex, ParsedTarget>(child, true);

		{
			// Only ParsedApp targets supply linker scripts, and WhereNotNull drops any folder node
			// that Child returns as null.
			return new ProjectItem[]
			{
				Child(null, (CurrentItem as ParsedTarget).SourceFiles, new IconProvider(IconProvider.FileKind.Source, this), TreeIcons.ImageIndex.File_CPP, "Source Files"), 
				Child(null, (CurrentItem as ParsedTarget).HeaderFiles, new IconProvider(IconProvider.FileKind.Header, this), TreeIcons.ImageIndex.File_Header, "Header Files"), 
				Child(null, (CurrentItem as ParsedApp)?.AllLinkerScripts, new IconProvider(IconProvider.FileKind.LinkerScript, this), TreeIcons.ImageIndex.File_Generic, "Linker Scripts")
			}.WhereNotNull().Concat(sourceDirs);
		}
		
	}
}
