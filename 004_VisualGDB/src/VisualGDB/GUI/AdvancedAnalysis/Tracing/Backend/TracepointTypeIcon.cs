namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	public enum TracepointTypeIcon
	{
		None,
		KernelTracepoint,
		Function,
		InlineFunction,
		Module,
		SourceLine,
		Unknown,
		Folder
	}
}
