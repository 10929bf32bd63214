using ObroVex.Session;

/// <summary>
/// Asks the techniques editor to select the technique that a prompt's @tag names.
/// </summary>
public class TagQuery
{
	public readonly PromptBasedReference.TechniqueReference Tag;

	public TagQuery(PromptBasedReference.TechniqueReference tag)
	{
		Tag = tag;
	}
}
