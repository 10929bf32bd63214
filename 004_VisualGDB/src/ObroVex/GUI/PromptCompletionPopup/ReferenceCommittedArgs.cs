using System;
using ObroVex.Session;

namespace ObroVex.GUI.PromptCompletionPopup
{
	/// <summary>
	/// The reference that the @-completion popup put into the prompt.
	/// </summary>
	public class ReferenceCommittedArgs : EventArgs
	{
		public PromptBasedReference Reference { get; }

		public ReferenceCommittedArgs(PromptBasedReference reference)
		{
			Reference = reference;
		}
	}
}
