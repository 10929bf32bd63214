/*
 * Shows a board support package library as a tree node with an archive icon. Its name, version and
 * base directory are exposed as read-only browse properties under the title "Library".
 */
using System;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDB.Backend;
using MeldeTia.Tools;
using ParsedVitisWorkspace = VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;

class BspLibraryNode : TargetNodeBase<ParsedVitisWorkspace.BSPLibrary>
{
	public BspLibraryNode(BackendContext root, ParsedVitisWorkspace.BSPLibrary library) : base(root, library, true)
	{
		NodeImage = ImageCatalog.ImageIndex.Archive;
	}

	protected override BrowseObjectProvider<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget, BackendItemFactory, ParsedVitisWorkspace.BSPLibrary>.BrowseObject CreateBrowseObject()
	{
		return new BrowseObjectImpl(this).Annotate(Title, "Library");
	}

	public class BrowseObjectImpl : BrowseObjectProvider<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget, BackendItemFactory, ParsedVitisWorkspace.BSPLibrary>.BrowseObjectBase<BspLibraryNode>
	{
		/// <summary>
		/// Each property returns null when no library object is attached to the browse object.
		/// </summary>
		public string Name => Object?.Name;

		public string Version => Object?.Version;

		public string Location => Object?.BaseDirectory;

		public BrowseObjectImpl(BspLibraryNode item) : base(item)
		{
		}
	}
}
