namespace ZalmeZa.Debugging
{
	/// <summary>
	/// The memory that the value of an expression occupies or points to, for the memory viewer.
	/// </summary>
	public interface IMemoryExpressionDetail : ExpressionDetail
	{
		ulong Address { get; }
		int Size { get; }
	}
}
