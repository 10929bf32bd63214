/*
 * Presents a parsed Vitis workspace domain as a browse-tree node. The node shows the domain name
 * and exposes domain and BSP details through a nested browse object. Its children are BSP header
 * folders followed by BSP libraries. Flag queries and flag sets handle three view item kinds. Two
 * of them are enabled only when the domain has a BSP and a global setting is not true, and setting
 * any of the three forwards the domain or a BSP scope callback to the context. Every other key
 * falls back to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

internal class DomainNode : BackendItemBase<VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Domain>, IBrowseNode
{
	public DomainNode(BackendContext parent, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Domain domain)
		: base(parent, domain)
	{
		l_2 = ImageCatalog.ImageIndex.Package;
	}

	protected override void UpdateFromDomain(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Domain domain)
	{
		// A domain without a name is labelled "???" rather than left null.
		p1 = domain.Name ?? "???";
	}

	protected override BrowseObjectProvider<BackendContext, ImageCatalog.ImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget, BackendItemFactory, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Domain>.alx CreateBrowseObject()
	{
		return new BrowseObjectImpl(this).Annotate(c_6, "Domain");
	}

	protected override System.Collections.Generic.IEnumerable<ChildNode> GetChildObjects(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Domain domain)
	{
		// Libraries are flattened across every processor directory into one array. The array is
		// null when the domain has no BSP or no processor directories.
		VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.BSPLibrary[] libraries = domain.BSP?.ProcessorDirectories?.SelectMany((VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.BSPProcessorDirectory s) => s.Libraries).ToArray();
		List<ChildNode> headerFolders = new List<ChildNode>();
		// One "BSP Headers" folder is added per processor directory that has an include directory
		// with a full path. EnsureNotNull lets the loop run zero times when there are no
		// directories, and directories without an include path are skipped.
		foreach (VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.BSPProcessorDirectory directory in (domain?.BSP?.ProcessorDirectories).EnsureNotNull())
		{
			if (directory.IncludeDirectory?.FullPath != null)
			{
				headerFolders.Add(BackendItemBase<VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Domain>.CreateFolderItem(clf, null, directory.IncludeDirectory, new FileGroupSource(FileGroupSource.FileGroupKind.d, this), ImageCatalog.ImageIndex.File_Header, "BSP Headers"));
			}
		}
		// Header folders come first, then libraries. An empty array stands in for missing
		// libraries, so the returned sequence is never null.
		return headerFolders.Concat(libraries ?? new VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.BSPLibrary[0]);
	}

	public override object NodeKind
	{
		get
		{
			return ViewItemKind.e2;
		}
	}

	public string Location
	{
		get
		{
			// This node never reports a location.
			return null;
		}
	}

	protected override bool? QueryFlag(object key)
	{
		switch (key)
		{
		case ViewItemKind.c1:
			return true;
		case ViewItemKind.SelectBsp:
		case ViewItemKind.p:
			// Both kinds are enabled only when the domain has a BSP and s1_2 is not true. A null
			// i_2 or a null or false s1_2 counts as not true.
			return base.clf?.BSP != null && AppServices.x.i_2?.s1_2 != true;
		default:
			return base.QueryFlag(key);
		}
	}

	protected override void SetFlag(ChangeContext owner, object key)
	{
		switch (key)
		{
		case ViewItemKind.c1:
			// The containing platform's name may be null here; it is passed along as is.
			base.x.g(null, base.clf.ContainingPlatform?.Name, base.clf);
			break;
		case ViewItemKind.SelectBsp:
			// The method group is passed as a delegate, so the scope array is built only if the
			// callee invokes it.
			base.x.o1(GetBspScopes);
			break;
		case ViewItemKind.p:
			base.x.l(base.clf);
			break;
		default:
			base.SetFlag(owner, key);
			break;
		}
	}

	private VisualGDB.Common_GUI.WPF.Embedded.Xilinx.ISelectableXilinxBSPScope[] GetBspScopes()
	{
		// The result always has exactly one scope, built from this domain's descriptor with the
		// third constructor argument false.
		return new VisualGDB.Common_GUI.WPF.Embedded.Xilinx.ISelectableXilinxBSPScope[1]
		{
			new VisualGDB.Common_GUI.WPF.Embedded.Xilinx.XilinxBSPConfigurationContext(base.x.f2, base.clf.MakeDescriptor(), false)
		};
	}

	/// <summary>
	/// Every property reads through null-conditional access, so a missing domain or BSP yields null
	/// instead of throwing.
	/// </summary>
	public class BrowseObjectImpl : BrowseObjectProvider<BackendContext, ImageCatalog.ImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget, BackendItemFactory, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Domain>.BrowseObjectBase<DomainNode>
	{
		public string Name => base.Object?.Name;

		public string OperatingSystem => base.Object?.OS;

		public string Type => base.Object?.Type;

		public string Architecture => base.Object?.Architecture;

		[vx("BSP Directory", null)]
		public string BSPDirectory => base.Object?.BSP?.Root;

		public string CompilerName => base.Object?.BSP?.CompilerExeName;

		public string ProcessorName => base.Object?.BSP?.Processor;

		public BrowseObjectImpl(DomainNode item)
			: base(item)
		{
		}
	}
}
