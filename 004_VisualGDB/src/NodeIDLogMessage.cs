/// <summary>
/// A message that names the node it comes from: "[path] text", or "[path]" alone.
/// </summary>
public class NodeIDLogMessage : LogMessage
{
	public NodeIDLogMessage(DocumentHost node, string text)
		: base(string.IsNullOrEmpty(text) ? "[" + node?.Path + "]" : "[" + node?.Path + "] " + text)
	{
		Node = node;
	}

	public DocumentHost Node { get; }
}
