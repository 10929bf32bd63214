using System.IO;
using BSPEngine;

/// <summary>
/// A data file of settings that may change while the program runs: each Load reads it again. A
/// missing file gives the empty default, as for <see cref="XmlResource{_Ty}"/>.
/// </summary>
public class SettingsResource<_Ty> : ResourcePath
{
	public SettingsResource(string fileName)
		: base(fileName)
	{
	}

	public SettingsResource(string[] pathComponents)
		: this(Path.Combine(pathComponents))
	{
	}

	public _Ty Load()
	{
		if (!File.Exists(FullPath))
			return (_Ty)XmlResource<_Ty>.CreateDefault(typeof(_Ty));
		return XmlTools.LoadObject<_Ty>(FullPath);
	}

	protected override void WriteDefaultContents(string path)
	{
		XmlTools.SaveObject(XmlResource<_Ty>.CreateDefault(typeof(_Ty)), path);
	}
}
