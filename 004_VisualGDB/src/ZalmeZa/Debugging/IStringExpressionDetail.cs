namespace ZalmeZa.Debugging
{
	/// <summary>
	/// The value of an expression shown as text: the preview's RawValue is the string without
	/// quotes and escapes where the debugger gives one.
	/// </summary>
	public interface IStringExpressionDetail : ExpressionDetail
	{
	}
}
