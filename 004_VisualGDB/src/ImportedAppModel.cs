using System.IO;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

/// <summary>
/// An application built outside the Vitis workspace that the project imports for debugging, as a
/// target of the Vitis tree: its ELF file (the settings keep it relative to the project
/// directory) and the CPU and platform it runs on.
/// </summary>
public class ImportedAppModel : ParsedVitisWorkspace.ParsedTarget
{
	public readonly ExternallyBuiltXilinxApplication App;

	public ImportedAppModel(string projectDirectory, ExternallyBuiltXilinxApplication app)
	{
		App = app;
		BaseDirectory = projectDirectory;
		Name = Path.GetFileNameWithoutExtension(app.RelativePath);
	}

	public override string FullPath => App.RelativePath == null ? null : Path.Combine(BaseDirectory, App.RelativePath);

	/// <summary>
	/// Imported applications share the project directory, so each is told apart by its file.
	/// </summary>
	public override string UniqueID => "imported:" + App.RelativePath;
}
