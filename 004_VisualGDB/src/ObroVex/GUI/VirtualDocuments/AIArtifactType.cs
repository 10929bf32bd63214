/*
 * Six AI artifact types; Step is 0, so an unset field holds it.
 */
namespace ObroVex.GUI.VirtualDocuments
{
    public enum AIArtifactType
	{
		Step,
		ToolCall,
		IncomingSnippet,
		OutgoingSnippet,
		FailedToolCall,
		UserInput,
	}
}
