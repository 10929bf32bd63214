/// <summary>
/// An expression that code sense parsed out of the source around a position (a call chain,
/// a declaration).
/// </summary>
public abstract class ExpressionBase
{
}
