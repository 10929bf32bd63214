/// <summary>
/// A node of the object tree that holds options; the options are the services created under it.
/// </summary>
public class OptionHost : DocumentHost
{
	public OptionHost(ObjectTree parentOS, DocumentHost owner, string name)
		: base(parentOS, owner, name)
	{
	}
}
