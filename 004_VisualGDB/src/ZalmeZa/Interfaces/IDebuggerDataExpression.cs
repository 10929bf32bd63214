namespace ZalmeZa.Interfaces
{
	/// <summary>
	/// An expression whose value the debugger records, such as one captured by a tracepoint.
	/// </summary>
	public interface IDebuggerDataExpression
	{
		/// <summary>
		/// The expression as the debugger evaluates it.
		/// </summary>
		string FullName { get; }
	}
}
