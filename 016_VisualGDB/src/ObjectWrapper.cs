/// <summary>
/// The object that an ObjectDescriptor shows in a property grid, with the component and class
/// names that the grid shows above its properties.
/// </summary>
public class ObjectWrapper
{
	public object TargetObject { get; set; }

	public string Name { get; set; }

	public string ClassName { get; set; }
}
