/// <summary>
/// Reports overall support and, per FeatureKind, whether a given feature is supported.
/// </summary>
public interface IFeatureToggle
{
	bool IsSupported { get; }
	bool Supports(FeatureKind feature);
}
