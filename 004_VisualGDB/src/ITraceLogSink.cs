using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using ZalmeZa.FileFormats.TraceFiles;

/// <summary>
/// The tracing preferences of a project's tracepoint cache, read from and written to its
/// traceprefs.xml.
/// </summary>
public class ITraceLogSink : TracingPreferenceStore
{
	public void Load(string path)
	{
		ImportPreferences(XmlTools.LoadObject<TracingPreferences>(path));
	}

	/// <summary>
	/// Does nothing without a file: a cache that reads an exported tracepoint set has none.
	/// </summary>
	public void Save(string path)
	{
		if (path == null)
			return;
		var preferences = new TracingPreferences();
		ExportPreferences(preferences);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		XmlTools.SaveObject(preferences, path);
	}

	public void UpdateCustomizationKeys(Dictionary<PersistentTracepointLocation, PersistentTracepointLocation> changes)
	{
		OnTracepointsRemapped(changes);
	}
}
