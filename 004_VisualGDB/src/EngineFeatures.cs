/// <summary>
/// The features that the C/C++ engine's host enables for the code sense according to the edition
/// (the package answers through EditionChecker).
/// </summary>
public interface EngineFeatures
{
	/// <summary>
	/// Whether the code explorer may run RefactorScript scripts.
	/// </summary>
	bool EnableRefactorScript { get; }
}
