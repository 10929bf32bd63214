using System.Xml.Serialization;

namespace ObroVex.Templates
{
	/// <summary>
	/// A prompt template of an AI session: which timeline its steps belong to, how the reply of a
	/// step is post-processed, and whether read-only snippets may be edited too.
	/// </summary>
	public class AdvancedPromptTemplate
	{
		/// <summary>
		/// The ID that requests name the template by (ScopedAIEditingRequest.TemplateID).
		/// </summary>
		public string ID;

		/// <summary>
		/// The template's own instructions, put before the user's prompt (null: none).
		/// </summary>
		public string Instructions;

		public AISessionTimelineType Timeline;
		public PostprocessingRequest Postprocessor;
		public bool AllowEditingAllSnippets;

		/// <summary>
		/// The tools that the model may call in the template's steps.
		/// </summary>
		public AIToolSets AllowedToolSets;

		/// <summary>
		/// The first user message of the template's timeline: the template's instructions, the
		/// user's prompt (or the instructions that an earlier step expanded it into), how the reply
		/// is to be written for the merging strategy, and the snippets.
		/// </summary>
		public string ComputeInitialPrompt(ChunkRequest request)
		{
			var sb = new ContextBuilder();
			if (!string.IsNullOrEmpty(Instructions))
				sb.AddLines(Instructions);

			var prompt = request.ExpandedInstructions ?? request.Request?.ParsedPrompt.Text ?? request.Request?.OriginalUserPrompt;
			if (!string.IsNullOrEmpty(prompt))
				sb.AddLines(prompt);
			if (!string.IsNullOrEmpty(request.Request?.RefinementHint))
				sb.AddLines(request.Request.RefinementHint);
			if (!string.IsNullOrEmpty(request.MergingStrategy?.ReplyFormatInstructions))
				sb.AddLines(request.MergingStrategy.ReplyFormatInstructions);

			foreach (var doc in request.Documents ?? new Document[0])
				sb.AddSnippet(doc, request.RelativePathType);
			return sb.GetText();
		}

		/// <summary>
		/// How the reply is read: as plain chat (ForcedRaw), as a report, as alternative
		/// instructions between marker lines (ExpandInstructions), or as edits whose impact on
		/// other symbols is analyzed. No request reads the reply as edits.
		/// </summary>
		[XmlInclude(typeof(ForcedRaw)), XmlInclude(typeof(StructuredReport)), XmlInclude(typeof(ExpandInstructions)), XmlInclude(typeof(AnalyzeEditImpact))]
		public abstract class PostprocessingRequest
		{
			public class ForcedRaw : PostprocessingRequest
			{
			}

			public class StructuredReport : PostprocessingRequest
			{
			}

			public class AnalyzeEditImpact : PostprocessingRequest
			{
			}

			/// <summary>
			/// The reply lists options, each between a BeginLine and an EndLine; inside an option
			/// a line starting with NumberPrefix gives its order and one starting with TitlePrefix
			/// its title. Outside the options, a line starting with MostLikelyOptionNumber names the
			/// option to list first.
			/// </summary>
			public class ExpandInstructions : PostprocessingRequest
			{
				public string BeginLine;
				public string EndLine;
				public string NumberPrefix;
				public string TitlePrefix;
				public string MostLikelyOptionNumber;
			}
		}
	}
}
