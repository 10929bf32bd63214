/*
 * Exposes trace viewing preferences through the base preference storage, and stores a fresh
 * default object whenever null is assigned.
 */
using ZalmeZa.Debugging.Tracing;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

public class TraceViewingPreferencesHost : PreferencesBase
{
	public TraceViewingPreferences ViewPreferences
	{
		get { return GetPreferences(); }
		set { SetPreferences(value ?? new TraceViewingPreferences()); }
	}
}
