using System.Xml;

/// <summary>
/// An AndroidManifest.xml opened for editing (the Android project wizard marks the manifest of a
/// new project debuggable): android:debuggable of its application element, written back by Save.
/// </summary>
internal class AndroidManifestFile
{
	const string AndroidNamespace = "http://schemas.android.com/apk/res/android";

	readonly string _Path;
	readonly XmlDocument _Document = new XmlDocument { PreserveWhitespace = true };
	readonly XmlElement _Application;

	/// <summary>
	/// With ignoreErrors, a file that cannot be read gives a manifest with no application element
	/// (not debuggable, nothing to change); otherwise the error is thrown.
	/// </summary>
	public AndroidManifestFile(string path, bool ignoreErrors)
	{
		_Path = path;
		try
		{
			_Document.Load(path);
			_Application = _Document.SelectSingleNode("/manifest/application") as XmlElement;
		}
		catch
		{
			if (!ignoreErrors)
				throw;
		}
	}

	public bool IsDebuggable
	{
		get => _Application?.GetAttribute("debuggable", AndroidNamespace) == "true";
		set => _Application?.SetAttribute("debuggable", AndroidNamespace, value ? "true" : "false");
	}

	public void Save()
	{
		if (_Application != null)
			_Document.Save(_Path);
	}
}
