/// <summary>
/// An element of a line that takes characters, so that a position can point inside it.
/// </summary>
public interface TokenMark : LineElement
{
	int Length { get; }
}
