/// <summary>
/// Optional editor features that a source file extension offers.
/// </summary>
public interface SourceFileFeatures
{
}
