/// <summary>
/// What the code model of an Arduino sketch keeps with the sketch's target: the other files of the
/// project (not compiled, shown with the sketch).
/// </summary>
internal class SketchFileSet
{
	public ComponentEntry[] Files;
}
