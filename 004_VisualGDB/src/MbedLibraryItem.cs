using System.IO;

/// <summary>
/// An mbed library of the project as a target of the project tree: the code-model node whose
/// source is the library (a <see cref="LibrarySource"/>), named after its .lib/.bld reference file
/// or, without one, after its folder.
/// </summary>
internal class MbedLibraryItem : BuildTarget2
{
	public MbedLibraryItem(ProjectAnalysisResult context, CodeModel2.ItemTreeNode library)
		: base(context, library)
	{
		ImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Package;
		var source = library?.Source as LibrarySource;
		if (source != null)
		{
			Folder = source.BaseFolder;
			HeaderFiles = source.Headers.ToArray();
			DisplayName = source.ReferenceFile != null ? Path.GetFileNameWithoutExtension(source.ReferenceFile) : Path.GetFileName(source.BaseFolder?.Path);
		}
	}
}
