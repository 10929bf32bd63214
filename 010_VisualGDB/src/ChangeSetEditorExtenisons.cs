/*
 * Registers two editor margin providers through MEF for text content in document views. One places
 * its margin in the top container and the other in the vertical scroll bar container, ahead of the
 * scroll bar. Each provider builds a new ChangesetMargin per view, stores it in that view's
 * property bag under its own provider type, and returns it to the editor.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

[Export(typeof(IWpfTextViewMarginProvider))]
[Name("VisualGDB Changeset Bar Margin")]
[MarginContainer(PredefinedMarginNames.Top)]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
public class ChangesetBarMarginProvider : IWpfTextViewMarginProvider
{
	public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
	{
		var trigger = new ChangesetMargin();
		// The key is the provider type, so a view's top margin and its scroll bar margin are kept
		// as separate entries.
		wpfTextViewHost.TextView.Properties.AddProperty(typeof(ChangesetBarMarginProvider), trigger);
		return trigger;
	}
}

[Export(typeof(IWpfTextViewMarginProvider))]
[Name("VisualGDB Changeset Line Status Margin")]
[MarginContainer(PredefinedMarginNames.VerticalScrollBarContainer)]
[Order(Before = PredefinedMarginNames.VerticalScrollBar)]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
public class ChangesetLineStatusMarginProvider : IWpfTextViewMarginProvider
{
	public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
	{
		var trigger = new ChangesetMargin();
		wpfTextViewHost.TextView.Properties.AddProperty(typeof(ChangesetLineStatusMarginProvider), trigger);
		return trigger;
	}
}
