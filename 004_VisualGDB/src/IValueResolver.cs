/// <summary>
/// Resolver contract that exposes its ValueSource and resolves, formats and validates string
/// values.
/// </summary>
public interface IValueResolver : IResolverBase
{
	ValueSource Source { get; }
	string Resolve(string value);
	string Format(string name, string value);
	bool IsValid(string value);
}
