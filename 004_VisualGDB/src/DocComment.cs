using System;
using System.Collections.Generic;

/// <summary>
/// Plain data holder. Params starts empty, so callers can add entries without a null check.
/// </summary>
public class DocComment
{
	public string Brief;
	public string RawText;
	public string NonRequired;
	public string Returns;

	public Dictionary<string, string> Params = new Dictionary<string, string>();
}
