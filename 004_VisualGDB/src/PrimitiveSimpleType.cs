/// <summary>
/// A built-in C type (int, unsigned, double, char*, ...) with the printf conversion that shows its
/// values ("d", "u", "f", "s", ...).
/// </summary>
public class PrimitiveSimpleType
{
	public readonly string Name;
	public readonly string Format;

	public PrimitiveSimpleType(string name, string format)
	{
		Name = name;
		Format = format;
	}

	public override string ToString() => Name;
}
