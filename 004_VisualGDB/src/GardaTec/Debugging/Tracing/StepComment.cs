using GardaTec.Editor;
using ZalmeZa.Debugging.Tracing.Annotations;

namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// The comment saved for one recorded trace event: the replies of the AI steps linked to the
	/// event (each shown as one part of the comment, steps without a reply skipped) and the
	/// references to the issues it raised, listed after them. Either may be null.
	/// </summary>
	public class StepComment
	{
		public AIControlStepSummary[] Steps;
		public AIReplyDocument.ReferenceValue[] IssueReferences;
	}
}
