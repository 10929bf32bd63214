using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// What the launcher needs from an AndroidManifest.xml: the package name, the activities (the
/// main one is the activity whose intent filter has the MAIN action and the LAUNCHER category,
/// else the first), the debuggable flag, the permissions and the minimum SDK version. The
/// document is a manifest file or the one rebuilt from an APK (ApkInspector); attributes are
/// read by their "android:" names in both.
/// </summary>
internal class ManifestActivityReader
{
	public readonly string PackageName;
	public readonly string MainActivity;
	public readonly string[] AllActivityClasses;
	public readonly bool IsDebuggable;
	public readonly int MinSdkVersion;

	readonly List<string> _Permissions = new List<string>();

	public ManifestActivityReader(string manifestPath, bool ignoreErrors)
		: this(LoadDocument(manifestPath), ignoreErrors)
	{
	}

	/// <summary>
	/// A document without a manifest root throws unless ignoreErrors; the reader then stays empty.
	/// </summary>
	public ManifestActivityReader(XmlDocument manifest, bool ignoreErrors)
	{
		var root = manifest.DocumentElement;
		if (root == null || root.Name != "manifest")
		{
			if (!ignoreErrors)
				throw new Exception("AndroidManifest.xml does not have a <manifest> root element");
			AllActivityClasses = new string[0];
			return;
		}

		PackageName = root.GetAttribute("package");
		var activities = new List<string>();
		foreach (XmlElement el in Elements(root))
		{
			if (el.Name == "uses-permission")
				_Permissions.Add(GetAndroidAttribute(el, "name"));
			else if (el.Name == "uses-sdk")
				int.TryParse(GetAndroidAttribute(el, "minSdkVersion"), out MinSdkVersion);
			else if (el.Name == "application")
			{
				IsDebuggable = GetAndroidAttribute(el, "debuggable") == "true";
				foreach (XmlElement activity in Elements(el))
				{
					if (activity.Name != "activity")
						continue;
					string name = GetAndroidAttribute(activity, "name");
					if (name == null)
						continue;
					activities.Add(name);
					if (MainActivity == null && IsLauncher(activity))
						MainActivity = name;
				}
			}
		}

		AllActivityClasses = activities.ToArray();
		if (MainActivity == null && activities.Count > 0)
			MainActivity = activities[0];
	}

	public bool UsesPermission(string permission)
	{
		return _Permissions.Contains(permission);
	}

	static bool IsLauncher(XmlElement activity)
	{
		foreach (XmlElement filter in Elements(activity))
		{
			if (filter.Name != "intent-filter")
				continue;
			bool main = false, launcher = false;
			foreach (XmlElement item in Elements(filter))
			{
				string name = GetAndroidAttribute(item, "name");
				if (item.Name == "action" && name == "android.intent.action.MAIN")
					main = true;
				else if (item.Name == "category" && name == "android.intent.category.LAUNCHER")
					launcher = true;
			}
			if (main && launcher)
				return true;
		}
		return false;
	}

	static IEnumerable<XmlElement> Elements(XmlNode node)
	{
		foreach (XmlNode child in node.ChildNodes)
			if (child is XmlElement el)
				yield return el;
	}

	static string GetAndroidAttribute(XmlElement el, string localName)
	{
		var attr = el.Attributes["android:" + localName];
		return attr?.Value;
	}

	static XmlDocument LoadDocument(string path)
	{
		var doc = new XmlDocument();
		doc.Load(path);
		return doc;
	}
}
