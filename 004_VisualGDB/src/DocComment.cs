using System;
using System.Collections.Generic;

/// <summary>
/// Plain data holder. Properties starts empty, so callers can add entries without a null check.
/// </summary>
public class DocComment
{
	public string Name;
	public string Path;
	public string Version;
	public string Author;

	public Dictionary<string, string> Properties = new Dictionary<string, string>();
}
