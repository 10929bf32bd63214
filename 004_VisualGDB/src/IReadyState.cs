/// <summary>
/// A single flag telling whether the implementer is ready.
/// </summary>
public interface IReadyState
{
	bool IsReady { get; }
}
