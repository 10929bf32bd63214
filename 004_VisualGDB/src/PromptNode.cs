using ObroVex.Session;

/// <summary>
/// A part of the prompt document that stands for one of the prompt's references (an @-tag that
/// the prompt editor anchors and shows as a link).
/// </summary>
public interface PromptNode
{
	PromptBasedReference Reference { get; }
}
