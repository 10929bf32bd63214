/// <summary>
/// A symbol of a loaded module as a trace operand names it: its name, module, source file, address
/// and tags; the address is looked up again by name when the module is relocated.
/// </summary>
public class SymbolInfo2
{
	public readonly string Name;
	public readonly string Module;
	public readonly string File;
	public readonly ulong Address;
	public readonly string[] Tags;

	public SymbolInfo2(string name, string module, string file, ulong address, string[] tags)
	{
		Name = name;
		Module = module;
		File = file;
		Address = address;
		Tags = tags;
	}

	public override string ToString()
	{
		return Module == null ? Name : Module + "!" + Name;
	}
}
