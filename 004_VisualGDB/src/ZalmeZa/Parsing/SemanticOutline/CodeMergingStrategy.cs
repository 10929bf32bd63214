using System.Xml.Serialization;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// How the edits that a model proposes for a file are merged into it: FallbackDiff and
	/// InteractiveDiff merge them as a diff (InteractiveDiff lets the user review each change),
	/// AnnotatingSlicer quotes the sources with annotations; none merges them chunk by chunk.
	/// </summary>
	[XmlInclude(typeof(FallbackDiff))]
	[XmlInclude(typeof(InteractiveDiff))]
	[XmlInclude(typeof(AnnotatingSlicer))]
	public abstract class CodeMergingStrategy
	{
		/// <summary>
		/// The key of the strategy's settings in the AI engine's merging strategies
		/// (AIEngine.MergingStrategies): the strategy's kind.
		/// </summary>
		public string GetMergingStrategyReference() => GetType().Name;

		public class FallbackDiff : CodeMergingStrategy
		{
		}

		public class InteractiveDiff : CodeMergingStrategy
		{
		}

		public class AnnotatingSlicer : CodeMergingStrategy
		{
		}
	}
}
