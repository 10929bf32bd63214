using System.Linq;

/// <summary>
/// What the editors ask the AI engine (016 CppEditorAdapter's AI edit command, CppLanguageServiceObject's
/// InitiateAIEdit, CppBuildErrorTracker's Return key).
/// </summary>
public partial class AIEngine
{
	/// <summary>
	/// The editing session that the engine runs now: the last started of those that have not ended;
	/// null when none runs (a new AI edit may start then).
	/// </summary>
	internal AIEditSession GetCurrentSession() => Observers.ActiveSessions.Select(o => o.Session).OfType<AIEditSession>().LastOrDefault();
}
