using System.Collections.Generic;

/// <summary>
/// A line of an editor view that carries document anchors (AnnotationEntry): region starts and
/// ends, references, inline elements.
/// </summary>
public interface EditorLine : IInstructionNode
{
	IEnumerable<AnnotationEntry> GetTokens();
}
