/*
 * Presents a Vitis domain as a tree node. Its children are a header node for each BSP processor
 * directory with an include path, followed by every BSP library. Its commands import an
 * application into the domain's platform, open the BSP settings editor or regenerate the BSP. The
 * nested browse object shows read-only domain and BSP details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;

class DomainItem : SnapshotNodeBase<Domain>, IImportable
{
	public DomainItem(VitisProject ui, Domain ti) : base(ui, ti, true)
	{
		ImageIndex = TreeIcons.ImageIndex.Package;
	}
	protected override void InitializeFromDomain(Domain ti)
	{
		{
			DisplayName = ti.Name ?? "???";
		}
	}
	protected override BrowseObjectHost<VitisProject, TreeIcons.ImageIndex, ParsedTarget, BuildSettings, Domain>.BrowseObject CreateBrowseObject()
	{
	return new BrowseObjectImpl(this).Annotate(UI, "Domain");
	}
	protected override IEnumerable<ProjectItem> GetChildItems(Domain ti)
	{
		// This is null when the domain has no BSP or no processor directories, and the return
		// statement then substitutes an empty array.
		var libraries = ti.BSP?.ProcessorDirectories?.SelectMany(l => l.Libraries)?.ToArray();
		List<ProjectItem> result = new List<ProjectItem>();
		foreach (var dir in(ti != null ? ti.BSP?.ProcessorDirectories: null)?.EnsureNotNull() ?? new BSPProcessorDirectory[0])
		{
			// Directories without an include path get no header node.
			if(dir.IncludeDirectory?.FullPath != null)
				result.Add(CreateNode(CurrentItem, null, dir.IncludeDirectory, new IconProvider(IconProvider.FileKind.Header, this), TreeIcons.ImageIndex.File_Header, "BSP Headers"));
		}

		// Header nodes come first, then libraries in processor-directory order.
		return result.Concat(libraries ?? new BSPLibrary[0]);
	}
	public override object Kind{get{return CommandId.BSP;}}
	public string FilePath{get{return null;}}
	protected override bool? CanExecuteCommand(object suggestedKey)
	{
		switch(suggestedKey)
		{
			case CommandId.RegenerateBSP:
			case CommandId.BSPSettings:
				// BSP commands need a parsed BSP and an idle toolchain, while importing an
				// application is always allowed.
				return CurrentItem?.BSP != null && AppHost.Toolchain2.Status?.IsBusy != true;
			case CommandId.ImportApplication:
				return true;
			default:
				return base.CanExecuteCommand(suggestedKey);
		}
	}		
	protected override void ExecuteCommand(ICommandSource state, object suggestedKey)
	{
		switch(suggestedKey)
		{
			case CommandId.ImportApplication:
				Project.ImportExternalApp(null, CurrentItem.ContainingPlatform?.Name, CurrentItem);
				break;
			case CommandId.BSPSettings:
				// The context is built inside a factory lambda, so it is created only when
				// EditBspSettings calls it.
				Project.EditBspSettings(() => new ISelectableXilinxBSPScope[]{new XilinxBSPConfigurationContext(Project.XsctEngine, CurrentItem.MakeDescriptor(), false)});
				break;
			case CommandId.RegenerateBSP:
				Project.RegenerateBsp(CurrentItem);
				break;
			default:
				base.ExecuteCommand(state, suggestedKey);
				break;
		}
	}


public class BrowseObjectImpl : BrowseObjectHost<VitisProject, TreeIcons.ImageIndex, ParsedTarget, BuildSettings, Domain>.BrowseObjectBase<DomainItem>
{
		public string Name { get { return Object?.Name; } }
		public string OperatingSystem { get { return Object?.OS; } }
		public string Type { get { return Object?.Type; } }
		public string Architecture { get { return Object?.Architecture; } }
		[DisplayLabel("BSP Directory", null)]
		public string BSPDirectory { get { return Object?.BSP?.Root; } }
		public string CompilerName { get { return Object?.BSP?.CompilerExeName; } }
		public string ProcessorName { get { return Object?.BSP?.Processor; } }

	public BrowseObjectImpl(DomainItem item) : base(item)
	{
	}
}


}
