namespace VisualGDBExtensibility
{
	/// <summary>
	/// One step that ILifecycle.Step asks of a session: by source line or by instruction.
	/// </summary>
	public enum StepKind
	{
		StepIn,
		StepOver,
		StepOut,
		StepInInstruction,
		StepOverInstruction,
	}
}
