/// <summary>
/// A rule parsed by TemplateParser from a template script: a leaf that matches one token, or a
/// "{ ... }" group of rules. Location is the offset of the rule in the script.
/// </summary>
public abstract class SyntaxNode2
{
	public int Location;

	public class LeafNode : SyntaxNode2
	{
		public string Pattern;
		public NodeKind Kind;

		public override string ToString()
		{
			return Kind + ":" + Pattern;
		}
	}

	public class GroupNode : SyntaxNode2
	{
		public readonly SyntaxNode2[] Elements;
		//Offset of the first token inside the braces, or -1 for an empty group
		public readonly int InsertTextIndex;
		//Offset just past the last element before the closing brace, or -1 when there is none
		public readonly int InsertTextAfterElement;

		public GroupNode(SyntaxNode2[] elements, int insertTextIndex, int insertTextAfterElement)
		{
			Elements = elements;
			InsertTextIndex = insertTextIndex;
			InsertTextAfterElement = insertTextAfterElement;
		}

		public override string ToString()
		{
			return "{ " + string.Join(" ", (object[])Elements) + " }";
		}
	}
}
