/*
 * Binds a trace field to a labelled entry that can be switched on, refreshed and checked for
 * readiness.
 */
using ZalmeZa.Debugging.Tracing;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public interface IFieldBinding
{
	string Label { get; }
	bool IsEnabled { get; set; }
	void Refresh();
	bool IsReady { get; }
	TraceFieldReference FieldReference { get; }
}
