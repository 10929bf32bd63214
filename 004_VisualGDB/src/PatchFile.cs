/*
 * Holds a patch's source and target lists, summary and title, and saves itself as XML, creating
 * the target folder first; ToString shows the title, then " @" and FileName.
 */
using System;
using System.IO;

public class PatchFile : Document
{
	public string[] Sources;
	public string[] Targets;
	public string Summary;
	public string Title;

	public void Save(string path)
	{
		string dir = Path.GetDirectoryName(path);
		// A bare file name gives an empty directory, and CreateDirectory rejects empty paths, so
		// this check skips it.
		if (!string.IsNullOrEmpty(dir))
			Directory.CreateDirectory(dir);
		BSPEngine.XmlTools.SaveObject(this, path, new Type[0]);
	}

	public override string ToString()
	{
		return Title + " @" + FileName;
	}

	public PatchFile()
	{
	}
}
