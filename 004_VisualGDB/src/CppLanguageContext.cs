/// <summary>
/// A C/C++ expression with its type, as added to a coded tracepoint's argument list.
/// </summary>
public class CppLanguageContext
{
	public readonly string Expression;

	/// <summary>
	/// The expression's type; a PrimitiveSimpleType gives the printf conversion to show it with.
	/// </summary>
	public readonly object Type;

	public CppLanguageContext(string expression, object type)
	{
		Expression = expression;
		Type = type;
	}

	public override string ToString() => Expression;
}
