using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.WPF.Wizards.Common;

/// <summary>
/// The samples of an nRF Connect SDK (each folder with a sample.yaml under the rules' sample
/// directories) that the chosen board may build: a sample whose platform_allow list does not name
/// the board is left out. Scanning an SDK takes a while, so the samples found are kept in the
/// cache directory, one file an SDK folder, and read from there the next time.
/// </summary>
internal class NRFConnectSampleList : ISampleList
{
	const string DefaultSampleDirectories = @"zephyr\samples;nrf\samples;nrf\applications";

	readonly string m_CacheDirectory;
	readonly string m_SdkDirectory;
	readonly string m_Board;

	public NRFConnectSampleList(string cacheDirectory, string sdkDirectory, string board)
	{
		m_CacheDirectory = cacheDirectory;
		m_SdkDirectory = sdkDirectory;
		m_Board = board;
	}

	public GenericSampleSelectionPage.SampleObject[] LoadSamples()
	{
		if (m_SdkDirectory == null || !Directory.Exists(m_SdkDirectory))
			throw new Exception("The selected NRFConnect SDK is not installed");

		return LoadRecords()
			.Where(r => r.Platforms.Length == 0 || m_Board == null || r.Platforms.Contains(m_Board))
			.Select(r => new GenericSampleSelectionPage.SampleObject(r.Name, r.Description, Path.Combine(m_SdkDirectory, r.RelativePath)))
			.OrderBy(s => s.Name, StringComparer.InvariantCultureIgnoreCase)
			.ToArray();
	}

	struct SampleRecord
	{
		public string RelativePath, Name, Description;
		public string[] Platforms;
	}

	/// <summary>
	/// Cache lines: relative path, name, description and the allowed platforms (space-separated,
	/// empty for any), separated by tabs.
	/// </summary>
	List<SampleRecord> LoadRecords()
	{
		string cacheFile = Path.Combine(m_CacheDirectory, "nrfconnect-" + Path.GetFileName(m_SdkDirectory.TrimEnd('\\', '/')) + ".txt");
		if (File.Exists(cacheFile))
		{
			return File.ReadAllLines(cacheFile).Select(l => l.Split('\t')).Where(f => f.Length == 4).Select(f => new SampleRecord
			{
				RelativePath = f[0],
				Name = f[1],
				Description = f[2],
				Platforms = f[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
			}).ToList();
		}

		var records = ScanSamples();
		Directory.CreateDirectory(m_CacheDirectory);
		File.WriteAllLines(cacheFile, records.Select(r => string.Join("\t", r.RelativePath, r.Name, r.Description, string.Join(" ", r.Platforms))).ToArray());
		return records;
	}

	List<SampleRecord> ScanSamples()
	{
		var rules = AppHost.FrameworkCatalog.NrfTools.Rules.Value;
		var records = new List<SampleRecord>();
		foreach (var dir in (rules.SampleDirectories ?? DefaultSampleDirectories).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
		{
			string root = Path.Combine(m_SdkDirectory, dir);
			if (!Directory.Exists(root))
				continue;

			foreach (var yaml in Directory.GetFiles(root, "sample.yaml", SearchOption.AllDirectories))
			{
				string sampleDir = Path.GetDirectoryName(yaml);
				if (!File.Exists(Path.Combine(sampleDir, "CMakeLists.txt")))
					continue;
				records.Add(ReadSample(yaml, NativePath.StripPrefix(m_SdkDirectory.TrimEnd('\\', '/'), sampleDir)));
			}
		}
		return records;
	}

	/// <summary>
	/// The sample's name and description (the "name:" and "description:" entries) and the boards
	/// of its platform_allow entries, written on the same line or as a list below it.
	/// </summary>
	static SampleRecord ReadSample(string yaml, string relativePath)
	{
		var record = new SampleRecord { RelativePath = relativePath, Name = Path.GetFileName(relativePath), Description = "" };
		var platforms = new List<string>();
		bool inPlatformList = false;
		foreach (var rawLine in File.ReadAllLines(yaml))
		{
			string line = rawLine.Trim();
			if (inPlatformList && line.StartsWith("- "))
			{
				platforms.Add(line.Substring(2).Trim());
				continue;
			}
			inPlatformList = false;

			if (line.StartsWith("name:"))
				record.Name = line.Substring(5).Trim().Trim('"', '\'');
			else if (line.StartsWith("description:"))
				record.Description = line.Substring(12).Trim().Trim('"', '\'').Replace('\t', ' ');
			else if (line.StartsWith("platform_allow:"))
			{
				string value = line.Substring(15).Trim();
				if (value == "")
					inPlatformList = true;
				else
					platforms.AddRange(value.Trim('[', ']').Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries));
			}
		}

		record.Platforms = platforms.Distinct().ToArray();
		return record;
	}
}
