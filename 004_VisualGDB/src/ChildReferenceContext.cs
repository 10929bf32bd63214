/// <summary>
/// How the folders under a Vitis target's node (its Source Files, Header Files and Linker
/// Scripts) show their files: the scanner already kept only the files of that kind, so each is
/// shown, and the folder takes the icon of its kind.
/// </summary>
internal class ChildReferenceContext : IChildResolver
{
	public enum FileType
	{
		Source,
		Header,
		Script,
	}

	public readonly FileType Type;

	/// <summary>
	/// The target node whose folders these are.
	/// </summary>
	public readonly AnalysisResult Owner;

	public ChildReferenceContext(FileType type, AnalysisResult owner)
	{
		Type = type;
		Owner = owner;
	}

	public ExternalProjectImages.ExternalProjectImageIndex Icon
	{
		get
		{
			switch (Type)
			{
				case FileType.Source:
					return ExternalProjectImages.ExternalProjectImageIndex.File_CPP;
				case FileType.Header:
					return ExternalProjectImages.ExternalProjectImageIndex.File_Header;
				default:
					return ExternalProjectImages.ExternalProjectImageIndex.File_Generic;
			}
		}
	}

	public bool ShouldInclude(IRenameable parent, string path, bool isFolder) => true;

	public string GetOutputPath(IRenameable level) => null;

	public void PostProcessFile(IRenameable parentLevel, ref BrowseSettings presentationData, ref string customLabel)
	{
	}
}
