/// <summary>
/// One structured property that build flags set: its name ("ld.map", ...) and its value, a string
/// or a bool.
/// </summary>
public class PropertyAssignment
{
	public string Name;
	public object Value;
}
