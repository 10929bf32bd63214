using System;

namespace ObroVex.Templates
{
	/// <summary>
	/// The tools that a prompt template lets the model call (AdvancedPromptTemplate.AllowedToolSets;
	/// AIEngine.CreateToolSet makes them): reading more source (SourceRequests), driving the
	/// debugger (DebuggerRequests), and asking for edits instead of writing them (EditRequestSource).
	/// </summary>
	[Flags]
	public enum AIToolSets
	{
		None = 0,
		Source = 1,
		Debugger = 2,
		EditRequest = 4,
	}
}
