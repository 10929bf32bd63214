using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using ZalmeZa.Commands;

/// <summary>
/// The host-wide settings of SSH hosts (SSH Host Manager, Host-wide Settings): one XML file per
/// host in the program's data directory.
/// </summary>
public static class HostConfiguration
{
	public class HostSettings
	{
		/// <summary>
		/// The host these settings belong to (set when they are loaded).
		/// </summary>
		public string HostName;
		/// <summary>
		/// The settings are also stored in the team's shared settings.
		/// </summary>
		public bool IsShared;
		/// <summary>
		/// The host's fast synchronization is not used: files are copied one by one.
		/// </summary>
		public bool DisableDravidorSync;
		/// <summary>
		/// Copied files keep the time of the copy instead of the source's modification time.
		/// </summary>
		public bool DisableTarTimestamps;
		/// <summary>
		/// Seconds to add to this computer's time to get the host's.
		/// </summary>
		public int TimestampDelta;
		/// <summary>
		/// Counts the saves of these settings (the tool that edits them raises it).
		/// </summary>
		public int SettingsGeneration;
		/// <summary>
		/// Variables set for every program that is started on the host (a program's own
		/// environment comes after them).
		/// </summary>
		public ModifiedEnvirionment Environment;
		/// <summary>
		/// The valgrind that profiling runs on the host; null for "valgrind" from the PATH.
		/// </summary>
		public string ValgrindExecutable;

		/// <summary>
		/// The settings belong to a host (they were saved for one or loaded for one).
		/// </summary>
		public bool Valid => !string.IsNullOrEmpty(HostName);
	}

	public static string Directory => Path.Combine(AppHost.DataDirectory, "HostSettings");

	static string GetFileName(string hostName)
	{
		foreach (char c in Path.GetInvalidFileNameChars())
			hostName = hostName.Replace(c, '_');
		return Path.Combine(Directory, hostName + ".xml");
	}

	/// <summary>
	/// The settings of the host; the defaults when none are saved or they cannot be read.
	/// </summary>
	public static HostSettings Load(string hostName)
	{
		string file = GetFileName(hostName ?? "");
		if (File.Exists(file))
		{
			try
			{
				var settings = XmlTools.LoadObject<HostSettings>(file);
				settings.HostName = hostName;
				return settings;
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "cannot read " + file);
			}
		}
		return new HostSettings { HostName = hostName };
	}

	/// <summary>
	/// The saved settings of every host; changes made with UpdateHostSettings are written by Save.
	/// </summary>
	public class Database
	{
		readonly Dictionary<string, HostSettings> _Changed = new Dictionary<string, HostSettings>(StringComparer.InvariantCultureIgnoreCase);

		public IEnumerable<HostSettings> GetAllHostSettings()
		{
			var result = new Dictionary<string, HostSettings>(_Changed, StringComparer.InvariantCultureIgnoreCase);
			if (System.IO.Directory.Exists(Directory))
			{
				foreach (var file in System.IO.Directory.GetFiles(Directory, "*.xml"))
				{
					HostSettings settings;
					try
					{
						settings = XmlTools.LoadObject<HostSettings>(file);
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "cannot read " + file);
						continue;
					}
					if (string.IsNullOrEmpty(settings.HostName))
						settings.HostName = Path.GetFileNameWithoutExtension(file);
					if (!result.ContainsKey(settings.HostName))
						result[settings.HostName] = settings;
				}
			}
			return result.Values;
		}

		public void UpdateHostSettings(string hostName, HostSettings settings)
		{
			settings.HostName = hostName;
			_Changed[hostName] = settings;
		}

		public void Save()
		{
			System.IO.Directory.CreateDirectory(Directory);
			foreach (var kv in _Changed)
				XmlTools.SaveObject(kv.Value, GetFileName(kv.Key));
			_Changed.Clear();
		}
	}
}
