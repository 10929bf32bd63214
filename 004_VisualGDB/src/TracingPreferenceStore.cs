/*
 * Keeps tracing preferences in memory: trace modes for standalone items and for items within root
 * groups, string view values keyed by ID, and a set of favorite tracepoint locations. Each public
 * setter changes one collection and then calls Save, so every change is written out at once.
 * ImportPreferences replaces all four collections from a loaded TracingPreferences record.
 * ExportPreferences lets the base class write its own state first and then copies the collections
 * out as arrays. When tracepoints are remapped, favorites move to their new locations.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using MeldeTia.Tools;
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.FileFormats.TraceFiles;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VariableTraceMode = VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.VariableTraceMode;

public class TracingPreferenceStore : PreferencesBase, IPreferenceStore
{
	Dictionary<string, VariableTraceMode> m_TraceItemsToSave = new Dictionary<string, VariableTraceMode>();
	Dictionary<string, Dictionary<string, VariableTraceMode>> m_GroupsToSave = new Dictionary<string,Dictionary<string,VariableTraceMode>>();
	Dictionary<string, string> m_ViewsToSave = new Dictionary<string, string>();
	HashSet<PersistentTracepointLocation> m_FavoriteTracepoints = new HashSet<PersistentTracepointLocation>();

	public Dictionary<string, VariableTraceMode> GetGroupModes(string rootGroupID)
	{
		// A null root group ID is looked up as the empty string.
		return m_GroupsToSave.GetOrDefault(rootGroupID ?? "");
	}

	public VariableTraceMode GetItemMode(string id)
	{
		return m_TraceItemsToSave.GetOrDefault(id);
	}

	public string GetViewValue(string id)
	{
		return m_ViewsToSave.GetOrDefault(id ?? "");
	}

	public void SetViewValue(string key, string value)
	{
		// Null or empty keys are ignored, and nothing is saved.
		if (!string.IsNullOrEmpty(key))
		{
			m_ViewsToSave[key] = value;
			Save();
		}
	}

	public void SetItemMode(string rootGroupID, string itemID, VariableTraceMode mode)
	{
		// Null IDs are ignored, and nothing is saved.
		if (rootGroupID == null || itemID == null)
			return;

		Dictionary<string, VariableTraceMode> trace;
		if (!m_GroupsToSave.TryGetValue(rootGroupID, out trace))
		{
			// Clearing a mode in a group that has no entries changes nothing, so the method
			// returns without creating the group or saving.
			if (mode == VariableTraceMode.None)
				return;
			m_GroupsToSave[rootGroupID]  = trace = new Dictionary<string,VariableTraceMode>();
		}

		// None is kept as absence rather than as an entry, so exported groups hold only real
		// modes; a group emptied this way stays in the dictionary.
		if (mode == VariableTraceMode.None)
			trace.Remove(itemID);
		else
			trace[itemID] = mode;

		Save();
	}

	public void SetStickyItemMode(string id, VariableTraceMode mode)
	{
		// Unlike group modes, a standalone item keeps None as an explicit entry.
		m_TraceItemsToSave[id] = mode;
		Save();
	}


	public bool IsFavoriteTracepoint(PersistentTracepointLocation tp)
	{
		return m_FavoriteTracepoints.Contains(tp);
	}

	public void SetFavoriteTracepoint(PersistentTracepointLocation tp, bool favorite)
	{
		// Adding a location that is already a favorite, or removing one that is not, leaves the
		// set unchanged but still triggers Save.
		if (favorite)
			m_FavoriteTracepoints.Add(tp);
		else
			m_FavoriteTracepoints.Remove(tp);
		
		Save();
	}

	protected void ImportPreferences(TracingPreferences p)
	{
		base.TransformStateFileContentsInMemory(p);

		// EnsureNotNull treats a missing array as empty, and each collection is replaced outright
		// rather than merged with the current contents.
		m_TraceItemsToSave = p.StickyItems.EnsureNotNull().ToOverridingDictionary(i => i.ID, i => i.Mode);
		m_GroupsToSave = p.StickyGroups.EnsureNotNull().ToOverridingDictionary(g => g.ID, g => g.Items.EnsureNotNull().ToOverridingDictionary(i => i.ID, i => i.Mode));
		m_FavoriteTracepoints = p.FavoriteTracepoints.EnsureNotNull().Select(tp => tp.Location).ToHashSet();
		m_ViewsToSave = p.StickyViews.EnsureNotNull().ToOverridingDictionary(v => v.ID, v => v.Value);
	}

	protected void ExportPreferences(TracingPreferences preferences)
	{
		SaveToContainerInMemoryBase(preferences);
		preferences.StickyItems = m_TraceItemsToSave.ArraySelect(kv => new TracingPreferences.StickyItemRecord { ID = kv.Key, Mode = kv.Value });
		preferences.StickyGroups = m_GroupsToSave.ArraySelect(kv => new TracingPreferences.StickyItemGroup { ID = kv.Key, Items = kv.Value.ArraySelect(i => new TracingPreferences.StickyItemRecord { ID = i.Key, Mode = i.Value }) });
		preferences.FavoriteTracepoints = m_FavoriteTracepoints.ArraySelect(tp => new TracingPreferences.FavoriteTracepoint { Location = tp });
		preferences.StickyViews = m_ViewsToSave.ArraySelect(kv => new TracingPreferences.StickyViewRecord { ID = kv.Key, Value = kv.Value });
	}

	public override void OnTracepointsRemapped(Dictionary<PersistentTracepointLocation, PersistentTracepointLocation> changes)
	{
		base.OnTracepointsRemapped(changes);

		// New locations are added only after the loop, so a target is not treated as an old key in
		// the same pass. For example, with favorites {A} and changes A→B and B→C, the result is
		// {B}; adding B at once could move it on to C.
		List<PersistentTracepointLocation> toAdd = new List<PersistentTracepointLocation>();
		foreach (var kv in changes)
		{
			if (m_FavoriteTracepoints.Contains(kv.Key))
			{
				// If the new location is invalid, the favorite is dropped.
				if (kv.Value.IsValid)
					toAdd.Add(kv.Value);
				m_FavoriteTracepoints.Remove(kv.Key);
			}
		}
		foreach (var tp in toAdd)
			m_FavoriteTracepoints.Add(tp);
	}
}
