/// <summary>
/// A project that the package loads itself (a CMake project, whose settings file is its project
/// file) as the backend sees it: its model is the object the project exposes, and saving it saves
/// the model's settings.
/// </summary>
internal class CMakeConfiguration2 : BuildTarget3
{
	public readonly CMakeProjectModel Model;

	public CMakeConfiguration2(CMakeProjectModel model)
		: base(model.ProjectFilePath)
	{
		Model = model;
	}

	public override object GetExposedObject() => Model;

	public override void Save() => Model.SaveSettings();
}
