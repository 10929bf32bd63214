/*
 * A folder node of the workspace tree, created from a folder reference, from a ready item
 * descriptor, or as a renamed copy of another folder.
 */
using System;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

/// <summary>
/// Folder node in the workspace tree; the folder reference is only set by the constructor taking a
/// reference.
/// </summary>
internal class FolderItem : BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.FolderNodeBase
{
	PhysicalFolderReference mFolderReference;

	/// <summary>
	/// Casting a to ProjectContext throws InvalidCastException for any other BackendContext;
	/// c.RelativePath is resolved case-insensitively under the settings' root directory.
	/// </summary>
	public FolderItem(BackendContext a, PhysicalFolderReference c, global::TargetNode b)
		: base(new ItemOwner(((ProjectContext)a).Settings.RootDirectory, PathComparison.CaseInsensitive).GetItem(c.RelativePath), null, b)
	{
		mFolderReference = c;
	}

	public FolderItem(ItemDescriptor c, ChildNode[] a = null, global::TargetNode b = null) : base(c, a, b)
	{
	}

	private FolderItem(FolderItem a, string b, ChildNode[] c = null) : base(a, b, c)
	{
	}

	/// <summary>
	/// The private constructor leaves mFolderReference unset, so the renamed copy has no folder
	/// reference.
	/// </summary>
	public override BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.FolderNodeBase CloneWithName(string a)
	{
		return new FolderItem(this, a, null);
	}
}
