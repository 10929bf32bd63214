using System;

/// <summary>
/// A directory where a vendor tool manager looks for SDKs or tools, with the label it is shown under.
/// </summary>
public class SearchLocation
{
	public readonly string Path;
	public readonly string Label;

	public SearchLocation(string path, string label)
	{
		Path = path;
		Label = label;
	}
}
