/*
 * Two MEF-exported providers create the same margin type for document text views, one in the top
 * container and one just before the vertical scroll bar. Each provider stores its margin in the
 * view's property bag under its own provider type, so both margins can exist on one view and be
 * found later. The margin is an empty content control 16 units in size. Its constructor neither
 * themes it nor installs it; Initialize does both, once. ScrollBarOverlayElement draws highlight
 * blocks that its model computes from the element's height and from a line count read through a
 * callback on each render.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using System.Windows.Media;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.AdvancedEditor;

[Export(typeof(IWpfTextViewMarginProvider))]
[Name("VisualGDB Changeset Bar Margin")]
[MarginContainer("Top")]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
public class ChangesetBarMarginProvider : IWpfTextViewMarginProvider
{
	public ChangesetBarMarginProvider()
	{}

	public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
	{
		var result = new ChangesetMargin();
		// AddProperty throws if this key is already in the view's properties.
		wpfTextViewHost.TextView.Properties.AddProperty(typeof(ChangesetBarMarginProvider), result);
		return result;
	}
}

[Export(typeof(IWpfTextViewMarginProvider))]
[Name("VisualGDB Changeset Line Status Margin")]
[MarginContainer("VerticalScrollBarContainer")]
[Order(Before = "VerticalScrollBar")]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
public class ChangesetLineStatusMarginProvider : IWpfTextViewMarginProvider
{
	public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
	{
		var result = new ChangesetMargin();
		wpfTextViewHost.TextView.Properties.AddProperty(typeof(ChangesetLineStatusMarginProvider), result);
		return result;
	}
}

class ChangesetMargin : ContentControl, IWpfTextViewMargin
{
	private bool initialized;
	public ChangesetMargin()
	{}

	public double MarginSize => 16;

	public bool Enabled => true;

	public FrameworkElement VisualElement => this;

	public void Dispose() { }
	public ITextViewMargin GetTextViewMargin(string marginName) { return null; }

	/// <summary>
	/// The flag makes repeat calls return early, so theming and installing happen at most once per
	/// instance.
	/// </summary>
	public void Initialize()
	{
		if (initialized)
			return;
		initialized = true;
		AppHost.GUIService.ThemingEngine.ThemeControl(this);
		AppHost.GUIService.Install(this);
	}
}

class ScrollBarOverlayElement : FrameworkElement
{
	private IVisualScrollBarOverlayModel model;
	private readonly Func<int> lineCountProvider;
	private ScrollBarTheme theme = new ScrollBarTheme();

	public ScrollBarOverlayElement(IVisualScrollBarOverlayModel model, System.Func<int> lineCountProvider)
	{
		this.model = model;
		this.lineCountProvider = lineCountProvider;
		MinWidth = 6;
	}
	protected override void OnRender(DrawingContext drawingContext)
	{
		// The height is truncated to whole units, and the line count is read fresh on each render.
		var blocks = model.GetHighlightBlocks((int)ActualHeight, lineCountProvider(), theme);
		int width = (int)ActualWidth;
		foreach (var block in blocks.EnsureNotNull())
		{
			// Each block spans the full width, from its Start for its Length.
			AdvancedScrollBar.DrawOverlayBlock(drawingContext, new Rect(0, block.Start, width, block.Length), block.Attributes);
		}

		base.OnRender(drawingContext);
	}
}
