using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VisualGDB.Backend.Arduino.ArduinoPackageTypes;
using VisualGDB.Backend.Arduino.PackageService;
using VisualGDB.Dialogs;
using VisualGDB.Backend.IUP;
using VisualGDB.UI;

namespace VisualGDB.Backend.Arduino
{
	/// <summary>
	/// The Arduino libraries of the library directories (RefreshSourceContents scans them) and the
	/// libraries that the library indexes offer for installing (LoadLibraryListFromURLs reads them,
	/// in the library_index.json format). Installed libraries are keyed by their library.properties
	/// name and version; indexed ones by author, name and version.
	/// </summary>
	internal class ArduinoLibraryDatabase : PMUIBase
	{
		readonly string[] m_LibraryDirectories;
		readonly List<ArduinoLibrariesWindow.InstalledLibrary> m_InstalledLibraries = new List<ArduinoLibrariesWindow.InstalledLibrary>();
		readonly List<KnownLibrary> m_KnownLibraries = new List<KnownLibrary>();

		public ArduinoLibraryDatabase(string[] libraryDirectories, ITargetPackageManagerBackend backend) : base(backend)
		{
			m_LibraryDirectories = libraryDirectories ?? new string[0];
		}

		public IEnumerable<ArduinoInstallableList.InstallableItem> KnownLibraries => m_KnownLibraries;

		/// <summary>
		/// Scans the library directories again. A library that stands in several directories counts
		/// from the first one; a folder that cannot be read is logged and skipped.
		/// </summary>
		public void RefreshSourceContents()
		{
			m_InstalledLibraries.Clear();
			var names = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (string directory in m_LibraryDirectories.Where(d => d != null && Directory.Exists(d)))
			{
				foreach (string folder in Directory.GetDirectories(directory))
				{
					ArduinoLibrariesWindow.InstalledLibrary library;
					try
					{
						library = ArduinoLibrariesWindow.InstalledLibrary.TryLoad(folder);
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "failed to read the Arduino library in " + folder);
						continue;
					}

					if (library != null && names.Add(library.Name))
						m_InstalledLibraries.Add(library);
				}
			}
		}

		/// <summary>
		/// The installed library of the key's name (and version, unless anyVersion), or null.
		/// </summary>
		public ArduinoLibrariesWindow.InstalledLibrary GetLibrary(PackageKey key, bool anyVersion)
		{
			return m_InstalledLibraries.FirstOrDefault(l => StringComparer.InvariantCultureIgnoreCase.Equals(l.Name, key.Name) && (anyVersion || key.Version == null || l.Version == key.Version));
		}

		/// <summary>
		/// Replaces the known libraries with those of the given library indexes (file paths or URLs).
		/// An index that cannot be read is logged and skipped when ignoreErrors is set, else thrown.
		/// </summary>
		public void LoadLibraryListFromURLs(string[] urls, bool ignoreErrors)
		{
			var entries = new List<LibraryIndex.Entry>();
			using (var indexManager = new PackageIndexManager())
			{
				foreach (string path in indexManager.EnumerateIndexPaths(urls))
				{
					if (path == null)
						continue;
					try
					{
						entries.AddRange(JsonConvert.DeserializeObject<LibraryIndex>(File.ReadAllText(path))?.libraries ?? new LibraryIndex.Entry[0]);
					}
					catch (Exception ex)
					{
						if (!ignoreErrors)
							throw;
						Diagnostics2.Log.Error(ex, "failed to read Arduino library index");
					}
				}
			}

			// Each version is an item; all but the newest of one author and name are old versions.
			m_KnownLibraries.Clear();
			foreach (var group in entries.Where(e => e?.name != null).GroupBy(e => new PackageKey(e.author, e.name, null)))
			{
				string newest = group.Select(e => e.version).OrderByDescending(v => v, new VersionComparer(true)).First();
				foreach (var entry in group)
					m_KnownLibraries.Add(new KnownLibrary(entry, entry.version != newest));
			}
		}

		/// <summary>
		/// A library that an index offers: its index entry (where to download it from).
		/// </summary>
		public class KnownLibrary : ArduinoInstallableList.InstallableItem
		{
			public readonly LibraryIndex.Entry Entry;
			readonly bool m_IsOldVersion;

			public KnownLibrary(LibraryIndex.Entry entry, bool isOldVersion)
			{
				Entry = entry;
				m_IsOldVersion = isOldVersion;
			}

			public PackageKey Key => new PackageKey(Entry.author, Entry.name, Entry.version);
			public string Title => Entry.name;
			public bool IsOldVersion => m_IsOldVersion;

			public override string ToString() => Key.ToString();
		}

		/// <summary>
		/// The library_index.json file.
		/// </summary>
		public class LibraryIndex
		{
			public Entry[] libraries;

			public class Entry
			{
				public string name;
				public string version;
				public string author;
				public string maintainer;
				public string sentence;
				public string category;
				public string url;
				public string archiveFileName;
				public long size;
				public string checksum;
			}
		}
	}
}
