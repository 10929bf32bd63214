/// <summary>
/// One overload shown in a signature tip: its name, description, parameters and return type.
/// </summary>
public class MethodOverload
{
	public string a;	//Name
	public string b;	//Description
	public OverloadParameter[] c;	//Parameters (can be null)
	public string e;	//Type

	public class OverloadParameter
	{
		public string a;	//Name
		public string b;	//Description
		public string c;	//Display
	}
}
