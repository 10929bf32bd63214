using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF;
using ZalmeZa.FileFormats;

/// <summary>
/// The mbed targets a program can have configurations for: the public targets of the mbed OS
/// checkout's targets\targets.json (a target with "public": false is only a base of others) and
/// those of the program's custom_targets.json (where CloneMbedTarget puts a cloned one), by
/// name, with their device name. The targets the project already has configurations for are
/// checked; one found in neither file stays listed, checked, so that unchecking it removes its
/// configurations.
/// </summary>
internal class MbedPlatformList : IEmbeddedPlatformSource
{
	readonly string m_ProjectDirectory;
	readonly string m_MbedOSDirectory;
	readonly string[] m_SelectedPlatforms;

	/// <summary>
	/// sharedCheckout: the mbed OS checkout of the build settings (null: the program's own mbed-os).
	/// </summary>
	public MbedPlatformList(string projectDirectory, string sharedCheckout, string[] selectedPlatforms)
	{
		m_ProjectDirectory = projectDirectory;
		m_MbedOSDirectory = sharedCheckout ?? Path.Combine(projectDirectory, "mbed-os");
		m_SelectedPlatforms = selectedPlatforms ?? new string[0];
	}

	public string WindowTitle => "mbed targets";

	public EmbeddedPlatformsWindow.PlatformItem[] LoadPlatforms()
	{
		var selected = new HashSet<string>(m_SelectedPlatforms);
		var targets = new Dictionary<string, EmbeddedPlatformsWindow.PlatformItem>();

		string officialTargets = Path.Combine(m_MbedOSDirectory, @"targets\targets.json");
		if (!File.Exists(officialTargets))
			throw new Exception($"Missing {officialTargets}");
		foreach (var target in ReadTargets(officialTargets))
			if ((target.Value.TryLookupValue("public") as JSONObject.Bool)?.Value != false)
				targets[target.Key] = new EmbeddedPlatformsWindow.PlatformItem(target.Key, target.Value.TryGetString("device_name"), "mbed OS", selected.Contains(target.Key));

		string customTargets = Path.Combine(m_ProjectDirectory, "custom_targets.json");
		if (File.Exists(customTargets))
			foreach (var target in ReadTargets(customTargets))
				targets[target.Key] = new EmbeddedPlatformsWindow.PlatformItem(target.Key, target.Value.TryGetString("device_name"), "custom_targets.json", selected.Contains(target.Key));

		foreach (var missing in m_SelectedPlatforms.Where(p => !targets.ContainsKey(p)))
			targets[missing] = new EmbeddedPlatformsWindow.PlatformItem(missing, null, "(not found)", true);

		return targets.Values.OrderBy(t => t.ID, StringComparer.InvariantCultureIgnoreCase).ToArray();
	}

	static IEnumerable<KeyValuePair<string, JSONObject.Dictionary>> ReadTargets(string file)
	{
		var document = JsonReader.ParseDocument(File.ReadAllText(file)) as JSONObject.Dictionary ?? throw new Exception($"Failed to parse {file}");
		foreach (var kv in document.Contents)
			if (kv.Value is JSONObject.Dictionary definition)
				yield return new KeyValuePair<string, JSONObject.Dictionary>(kv.Key, definition);
	}
}
