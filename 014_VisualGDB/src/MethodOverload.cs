/// <summary>
/// One overload shown in a signature tip: its name, description, parameters and return type.
/// </summary>
public class MethodOverload
{
	public string Name;
	public string Description;
	public OverloadParameter[] Parameters;	// can be null
	public string ReturnType;

	public class OverloadParameter
	{
		public string Name;
		public string Description;
		public string Display;
	}
}
