using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// Writes the IDE extension manifest that /install places in the IDE's extension folder: the
/// assets point at the program's own folder, where the files stay, and the installation target
/// names the IDE version of the given year.
/// </summary>
static class ManifestWriter
{
	/// <summary>
	/// The IDE's major version for its year (2019 gives 16); 0 for a year without one.
	/// </summary>
	static int GetIDEVersion(int vsYear)
	{
		switch (vsYear)
		{
			case 2010: return 10;
			case 2012: return 11;
			case 2013: return 12;
			case 2015: return 14;
			case 2017: return 15;
			case 2019: return 16;
			case 2022: return 17;
			case 2026: return 18;
			default: return 0;
		}
	}

	public static void RewriteManifest(string sourceManifest, string programDir, int vsYear, string targetManifest)
	{
		Console.WriteLine(sourceManifest + " => " + targetManifest);
		var doc = XDocument.Load(sourceManifest);

		// Asset paths are relative to the manifest's folder; the files are not copied there, so
		// each path that names a file of the program's folder is made absolute.
		foreach (var attr in doc.Descendants().Attributes().Where(a => a.Name.LocalName == "Path" || a.Name.LocalName == "AssemblyPath").ToArray())
		{
			string candidate = Path.Combine(programDir, attr.Value);
			if (!Path.IsPathRooted(attr.Value) && File.Exists(candidate))
				attr.Value = candidate;
		}

		int version = GetIDEVersion(vsYear);
		if (version != 0)
		{
			foreach (var target in doc.Descendants().Where(e => e.Name.LocalName == "InstallationTarget"))
			{
				var versionAttr = target.Attribute("Version");
				if (versionAttr != null)
					versionAttr.Value = string.Format("[{0}.0,{1}.0)", version, version + 1);
			}
		}

		doc.Save(targetManifest);
	}
}
