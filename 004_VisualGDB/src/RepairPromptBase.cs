using VisualGDB.Backend.ProjectLoadChecks;

/// <summary>
/// A problem that a project-load check bound to its context: the title of the problem, the prompt
/// shown for it, and the repair, run with the answer the user gave to the prompt (a
/// ProjectRepairPrompt.IOption, a ModalAction's result, or null when the repair runs unasked).
/// </summary>
internal interface RepairPromptBase
{
	string Title { get; }

	ProjectRepairPrompt Prompt { get; }

	void ApplyResolution(RepairContext context, object option);
}
