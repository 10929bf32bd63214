using System;

/// <summary>
/// The clickable banner that stands in a line of an editor view for a folded region.
/// </summary>
public interface CollapsibleBannerElement : LineElement
{
	string LinkText { get; }

	string Tooltip { get; }

	/// <summary>
	/// Run when the banner is clicked.
	/// </summary>
	Action ActionHandler { get; }
}
