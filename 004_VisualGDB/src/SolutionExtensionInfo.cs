/// <summary>
/// Where this product keeps its files for the IDE that hosts it (IProjectServiceHostFeatures.
/// SolutionExtensions): PerIDEProductDirectory is the product's folder of this IDE (and IDE
/// version), for the data that each IDE keeps apart, such as the AI prompt history.
/// </summary>
public class SolutionExtensionInfo
{
	public readonly string PerIDEProductDirectory;

	public SolutionExtensionInfo(string perIDEProductDirectory)
	{
		PerIDEProductDirectory = perIDEProductDirectory;
	}
}
