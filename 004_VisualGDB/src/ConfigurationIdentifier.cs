using System;

/// <summary>
/// Names a project configuration by its configuration name (e.g. "Debug") and its platform (e.g.
/// "VisualGDB"). Either part may be null: a base configuration is keyed with a null platform, a base
/// platform with a null name, and default(ConfigurationIdentifier) stands for the active one.
/// </summary>
public struct ConfigurationIdentifier
{
	public readonly string Name;
	public readonly string Platform;

	public ConfigurationIdentifier(string name, string platform)
	{
		Name = name;
		Platform = platform;
	}

	/// <summary>
	/// The "Name|Platform" form that project files key their configurations with.
	/// </summary>
	public string NameIncludingPlatform => Name + "|" + Platform;

	/// <summary>
	/// Reads the "Name|Platform" form back; a string without '|' names a base configuration (no
	/// platform).
	/// </summary>
	public static ConfigurationIdentifier Parse(string nameIncludingPlatform)
	{
		int pos = nameIncludingPlatform.IndexOf('|');
		if (pos == -1)
			return new ConfigurationIdentifier(nameIncludingPlatform, null);
		return new ConfigurationIdentifier(nameIncludingPlatform.Substring(0, pos), nameIncludingPlatform.Substring(pos + 1));
	}

	/// <summary>
	/// True when both parts agree, ignoring case as configuration names do; a null part on either
	/// side matches any value.
	/// </summary>
	public static bool Matches(ConfigurationIdentifier a, ConfigurationIdentifier b)
	{
		return PartMatches(a.Name, b.Name) && PartMatches(a.Platform, b.Platform);
	}

	static bool PartMatches(string a, string b) => a == null || b == null || StringComparer.InvariantCultureIgnoreCase.Equals(a, b);
}
