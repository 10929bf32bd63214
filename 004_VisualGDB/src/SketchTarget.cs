/// <summary>
/// The sketch of an Arduino project as a target of the project tree: the sketch files compiled
/// into the program, with the project's other files shown beside them. The target is named after
/// the project file.
/// </summary>
internal class SketchTarget : BuildTarget2
{
	readonly string _ProjectFile;

	public SketchTarget(ProjectNodeContext context, CodeModel2.ItemTreeNode sketch, string projectFile)
		: base(context, sketch)
	{
		_ProjectFile = projectFile;
		Folder = context.Folder;
		HeaderFiles = (sketch.Extension as SketchFileSet)?.Files;
	}

	public override string FullPath => _ProjectFile;
}
