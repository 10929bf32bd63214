using System.Collections.Generic;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using ZalmeZa.FileFormats.TraceFiles;

/// <summary>
/// The user's tracing choices that outlive a session: how each traced item and group is recorded,
/// the chosen value views and the favourite tracepoints.
/// </summary>
public interface IPreferenceStore
{
	Dictionary<string, VariableTraceMode> GetGroupModes(string rootGroupID);
	VariableTraceMode GetItemMode(string id);
	string GetViewValue(string id);
	void SetViewValue(string key, string value);
	void SetItemMode(string rootGroupID, string itemID, VariableTraceMode mode);
	void SetStickyItemMode(string id, VariableTraceMode mode);
	bool IsFavoriteTracepoint(PersistentTracepointLocation tp);
	void SetFavoriteTracepoint(PersistentTracepointLocation tp, bool favorite);
}
