/*
 * Interface exposing one read-only prompt string per expanded alternative.
 */
namespace ObroVex.GUI.Models.PromptEditor
{
	public interface IExpandedPromptAlternative
	{
		string Prompt { get; }
	}
}
