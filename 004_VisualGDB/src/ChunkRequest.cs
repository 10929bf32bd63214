using ObroVex.Engine;
using ObroVex.Session;

/// <summary>
/// What the first prompt of a session's timeline is made of (AdvancedPromptTemplate.
/// ComputeInitialPrompt): the request with the user's prompt, the snippets that the step sends,
/// the merging strategy's settings (null: none), the folder where the step's chunks are kept, the
/// instructions that an earlier step expanded the prompt into (null: none), and how the snippets
/// are quoted.
/// </summary>
public class ChunkRequest
{
	public readonly ScopedAIEditingRequest Request;
	public readonly Document[] Documents;
	public readonly MergingStrategySetup MergingStrategy;
	public readonly string ChunkDirectory;
	public readonly string ExpandedInstructions;
	public EditMode RelativePathType;

	public ChunkRequest(ScopedAIEditingRequest request, Document[] documents, MergingStrategySetup mergingStrategy, string chunkDirectory, string expandedInstructions)
	{
		Request = request;
		Documents = documents;
		MergingStrategy = mergingStrategy;
		ChunkDirectory = chunkDirectory;
		ExpandedInstructions = expandedInstructions;
	}
}
