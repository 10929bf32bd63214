public static partial class DocumentLocations
{
	/// <summary>
	/// IsComplete reports whether the handler has received all positions it will get.
	/// </summary>
	public interface IPositionCollection : IQueryHandler<IPosition>
	{
		bool IsComplete { get; }
	}
}
