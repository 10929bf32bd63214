namespace ZalmeZa.Debugging
{
	/// <summary>
	/// One way of looking at the value of a watched expression in detail (the whole string, the
	/// memory it points to, a plot of its elements). The detail viewers of the watch views each
	/// show one kind; ExpressionDetailViewEventArgs hands it on without its kind.
	/// </summary>
	public interface ExpressionDetail
	{
		/// <summary>
		/// The value node that the detail was made for.
		/// </summary>
		DebuggerValueNode Preview { get; }
	}
}
