/// <summary>
/// An expression that code sense parsed out of the source around a position (a call chain,
/// a declaration).
/// </summary>
public abstract class ExpressionBase
{
	/// <summary>
	/// The expression's text; null when it cannot be given (with rejectCalls, when it calls a
	/// function).
	/// </summary>
	public abstract string Format(bool rejectCalls);
}
