/// <summary>
/// A run of elements of a line, from Start to End, that share one style.
/// </summary>
public interface IStyleRun
{
	IReadinessState Style { get; }

	TokenMark Start { get; }

	TokenMark End { get; }
}
