using System;

/// <summary>
/// The wording that a vendor tool manager gives its overview page: the SDK noun, the intro line and
/// the captions of the SDK list, the tool list and the location list.
/// </summary>
public class OverviewInfo
{
	public string SDKNoun;
	public string IntroLine;
	public string SDKListCaption;
	public string ToolListCaption;
	public string LocationListLabel;
}
