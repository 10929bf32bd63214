using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

/// <summary>
/// An ELF image of an embedded project as a target of the project tree. An image built from
/// components (its source is an ElfRecord) lists them, and the main component's sources are shown
/// as the image's own.
/// </summary>
internal class ElfBuildTarget : BuildTarget2
{
	/// <summary>
	/// The component that holds the application's sources, or null.
	/// </summary>
	public readonly ComponentTarget ModelInfo;

	readonly ElfRecord _Record;

	/// <summary>
	/// The record of the image (null when the node's source is none).
	/// </summary>
	public ElfRecord Record => _Record;

	ElfBuildTarget(ProjectAnalysisResult context, CodeModel2.ItemTreeNode node)
		: base(context, node)
	{
		_Record = node.Source as ElfRecord;
		if (_Record?.MainComponent != null)
			ModelInfo = new ComponentTarget(context, _Record.MainComponent);
		Folder = ModelInfo?.Folder ?? context?.Folder;
		HeaderFiles = ModelInfo?.HeaderFiles;
		ImageIndex = ExternalProjectImages.ExternalProjectImageIndex.EmbeddedApp;
	}

	public static ElfBuildTarget Create(ProjectAnalysisResult context, CodeModel2.ItemTreeNode node)
	{
		return new ElfBuildTarget(context, node);
	}

	public override CodeModel2.SourceFileInfo[] SourceFiles => ModelInfo?.SourceFiles ?? base.SourceFiles;

	/// <summary>
	/// The node of the image's configuration file, shown above its components: a make-built ESP-IDF
	/// project's sdkconfig (the last of its project files, after the Makefile); null for an image
	/// without one.
	/// </summary>
	public IIdentifiable ConfigurationNode
	{
		get
		{
			var file = _Record?.ProjectFiles?.LastOrDefault();
			return file == null ? null : new SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode(file, this);
		}
	}

	/// <summary>
	/// The components linked into the image other than the main one.
	/// </summary>
	public IEnumerable<IIdentifiable> GetComponents()
	{
		return (_Record?.Components).EnsureNotNull().Where(c => c != null && c != _Record.MainComponent).Select(c => (IIdentifiable)new ComponentTarget(Context, c)).ToArray();
	}

	/// <summary>
	/// The other images built with this one: the bootloader, then the DCT images.
	/// </summary>
	public IEnumerable<IIdentifiable> GetSpecialTargets()
	{
		var images = new List<CodeModel2.ItemTreeNode>();
		if (_Record?.Bootloader != null)
			images.Add(_Record.Bootloader);
		images.AddRange((_Record?.DctImages).EnsureNotNull().Where(d => d != null));
		return images.Select(i => (IIdentifiable)Create(Context, i)).ToArray();
	}
}
