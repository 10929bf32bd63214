using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

/// <summary>
/// A target of an embedded project's code model (the ELF image, a component, a library) as the
/// project tree shows it: its node of the code model and the analysis result it came from.
/// </summary>
internal abstract class BuildTarget2 : BuildTarget, IIdentifiable, IItemOwner
{
	/// <summary>
	/// The analysis result the target was read from.
	/// </summary>
	public readonly ProjectAnalysisResult Context;

	public readonly CodeModel2.ItemTreeNode Node;

	protected BuildTarget2(ProjectAnalysisResult context, CodeModel2.ItemTreeNode node)
	{
		Context = context;
		Node = node;
		ImageIndex = node != null && node.IsLibrary ? ExternalProjectImages.ExternalProjectImageIndex.Library : ExternalProjectImages.ExternalProjectImageIndex.EmbeddedApp;
		// A target built from a component folder lives in that folder and shows the headers found
		// there; other targets take the folder of the analysis result (see Folder).
		var component = node?.Source as ComponentFolderItem;
		Folder = component?.Folder;
		HeaderFiles = component?.Components;
	}

	public virtual string FullPath => Node?.FullPath;

	public string UniqueID => FullPath;

	/// <summary>
	/// The name shown in the tree; null shows the target's file name without its extension.
	/// </summary>
	public string DisplayName { get; protected set; }

	public ExternalProjectImages.ExternalProjectImageIndex ImageIndex { get; protected set; }

	/// <summary>
	/// The directory of the target's sources, or null for the directory of the analysis result.
	/// </summary>
	public FolderInfo Folder { get; protected set; }

	/// <summary>
	/// The files compiled into the target itself (not those of the targets built into it).
	/// </summary>
	public virtual CodeModel2.SourceFileInfo[] SourceFiles => (Node?.GetInputs(CodeModel2.ItemScope.Direct)).EnsureNotNull().Select(i => i.Source).Where(s => s != null).ToArray();

	/// <summary>
	/// Files that are shown with the target but not compiled (headers found in its folders).
	/// </summary>
	public ComponentEntry[] HeaderFiles { get; protected set; }

	/// <summary>
	/// Folders shown under the target even when no file of it is there.
	/// </summary>
	public HashSet<ComponentEntry> ExtraFolders { get; protected set; }

	public override string ToString() => FullPath;
}
