using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using ZalmeZa.FileFormats.TraceFiles;

/// <summary>
/// The trace views' part of the tracing preferences (tracepoint names, virtual tracepoint folders,
/// the data viewer's nodes, types and favourites), kept in memory; Save tells the owner that they
/// changed, and the owner writes them with the rest of its preferences.
/// </summary>
public class PreferencesBase
{
	TraceViewingPreferences _Preferences = new TraceViewingPreferences();

	/// <summary>
	/// Raised by Save after the preferences changed in memory.
	/// </summary>
	public event EventHandler PreferencesChanged;

	protected TraceViewingPreferences GetPreferences() => _Preferences;

	protected void SetPreferences(TraceViewingPreferences preferences)
	{
		_Preferences = preferences;
		Save();
	}

	protected void Save()
	{
		PreferencesChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Takes the trace views' part of preferences read from a file.
	/// </summary>
	protected void TransformStateFileContentsInMemory(TraceViewingPreferences preferences)
	{
		_Preferences = new TraceViewingPreferences
		{
			ViewerNodes = preferences.ViewerNodes,
			ViewerTypes = preferences.ViewerTypes,
			FavoriteDataItems = preferences.FavoriteDataItems,
			Tracepoints = preferences.Tracepoints,
			VirtualFolders = preferences.VirtualFolders,
		};
	}

	/// <summary>
	/// Puts the trace views' part into preferences about to be written to a file.
	/// </summary>
	protected void SaveToContainerInMemoryBase(TraceViewingPreferences preferences)
	{
		preferences.ViewerNodes = _Preferences.ViewerNodes;
		preferences.ViewerTypes = _Preferences.ViewerTypes;
		preferences.FavoriteDataItems = _Preferences.FavoriteDataItems;
		preferences.Tracepoints = _Preferences.Tracepoints;
		preferences.VirtualFolders = _Preferences.VirtualFolders;
	}

	/// <summary>
	/// Tracepoints moved (their lines shifted by an edit) or, with an invalid new location,
	/// removed: their names and places in virtual folders follow them.
	/// </summary>
	public virtual void OnTracepointsRemapped(Dictionary<PersistentTracepointLocation, PersistentTracepointLocation> changes)
	{
		var records = _Preferences.Tracepoints;
		if (records != null)
		{
			for (int i = 0; i < records.Length; i++)
				if (changes.TryGetValue(records[i].Location, out var newLocation))
					records[i].Location = newLocation;
			_Preferences.Tracepoints = records.ArrayWhere(r => r.Location.IsValid);
		}

		if (_Preferences.VirtualFolders != null)
			for (int i = 0; i < _Preferences.VirtualFolders.Length; i++)
				_Preferences.VirtualFolders[i].ApplyTracepointMoveRecords(changes);
	}
}
