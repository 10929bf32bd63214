/// <summary>
/// One signature of a function as a signature tip shows it: the return type and name, the engine's
/// flags of the declaration, its documentation, and its parameters with theirs.
/// </summary>
public class MethodSignatureView
{
	public string Text;
	public int Flags;
	public string Documentation;
	public ParameterView[] Parameters;

	public struct ParameterView
	{
		public string Name;
		public string Type;
		public string Documentation;
	}
}
