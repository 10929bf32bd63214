/*
 * Inserts WPF elements into the DockPanel whose runtime type name is "WpfMultiViewHost" and that
 * encloses an editor's host control. For elements that implement IDocumentView, it also keeps them
 * told where the visible text lines are. AttachWpfBar queues elements in pendingElements until
 * that panel is found, either at construction or when the host control raises Loaded;
 * OnHostControlLoaded then replays the queue through AttachWpfBar. Each call returns an
 * ElementHandle whose Dispose takes the element out of the queue or the panel. For IDocumentView
 * elements, a LineLayoutTracker follows the view's layout and buffer changes and reports each
 * line's top and height, translated into the element's coordinates.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

internal class EditorElementLayer : GalleRio.IntelliSense.IEditorBarManager
{
	/// <summary>
	/// Records an element queued before the panel is found, together with the placement requested
	/// for it.
	/// </summary>
	private struct PendingElement
	{
		public readonly FrameworkElement Element;

		public readonly bool AppendAtEnd;

		public PendingElement(FrameworkElement element, bool appendAtEnd)
		{
			this.Element = element;
			this.AppendAtEnd = appendAtEnd;
		}
	}

	/// <summary>
	/// Returned by AttachWpfBar; disposing it undoes the attachment wherever the element currently
	/// sits.
	/// </summary>
	private class ElementHandle : IDisposable
	{
		private readonly EditorElementLayer layer;

		private readonly FrameworkElement element;

		public ElementHandle(EditorElementLayer layer, FrameworkElement element)
		{
			this.layer = layer;
			this.element = element;
		}

		public void Dispose()
		{
			// While the panel is missing, the element can only be queued, and removing it here
			// keeps OnHostControlLoaded from inserting it later. Both checks read the current
			// field, so a handle obtained while the element was queued still removes it from the
			// panel after a later insertion.
			if (this.layer.multiViewHost == null)
			{
				List<EditorElementLayer.PendingElement> pending = this.layer.pendingElements;
				if (pending != null)
				{
					pending.RemoveAll(new Predicate<EditorElementLayer.PendingElement>(this.IsSameElement));
				}
			}
			if (this.layer.multiViewHost != null)
			{
				this.layer.multiViewHost.Children.Remove(this.element);
			}
		}

		/// <summary>
		/// Matches by reference, so every queued entry for this same element is removed.
		/// </summary>
		private bool IsSameElement(EditorElementLayer.PendingElement pending)
		{
			return pending.Element == this.element;
		}
	}

	/// <summary>
	/// Keeps one DocumentChangeInfo per visible text line, in view order, and notifies the host
	/// only when that list changes or when an edit changed line counts.
	/// </summary>
	private class LineLayoutTracker
	{
		private IWpfTextView view;

		private IDocumentView host;

		private bool disposed;

		/// <summary>
		/// The value -1 never equals a real viewport top, so the next layout change is not skipped
		/// by the same-viewport check.
		/// </summary>
		private double lastViewportTop = -1.0;

		private List<DocumentChangeInfo> lineLayouts = new List<DocumentChangeInfo>();

		public LineLayoutTracker(IWpfTextView view, IDocumentView host)
		{
			this.view = view;
			this.host = host;
			this.view.LayoutChanged += new EventHandler<TextViewLayoutChangedEventArgs>(this.OnLayoutChanged);
			this.view.TextBuffer.Changed += new EventHandler<Microsoft.VisualStudio.Text.TextContentChangedEventArgs>(this.OnTextBufferChanged);
			// Both Loaded events rerun UpdateLayout, because UpdateLayout returns without
			// measuring while either element is unloaded.
			view.VisualElement.Loaded += new RoutedEventHandler(this.OnElementLoaded);
			this.host.Element.Loaded += new RoutedEventHandler(this.OnElementLoaded);
			host.Disposed += new EventHandler(this.OnHostDisposed);
			this.UpdateLayout(null);
		}

		private void OnHostDisposed(object sender, EventArgs e)
		{
			this.view.LayoutChanged -= new EventHandler<TextViewLayoutChangedEventArgs>(this.OnLayoutChanged);
			this.view.TextBuffer.Changed -= new EventHandler<Microsoft.VisualStudio.Text.TextContentChangedEventArgs>(this.OnTextBufferChanged);
			this.view.VisualElement.Loaded -= new RoutedEventHandler(this.OnElementLoaded);
			// Once set, any later UpdateLayout call, including one from a Loaded event, returns at
			// once.
			this.disposed = true;
		}

		private void OnElementLoaded(object sender, RoutedEventArgs e)
		{
			this.UpdateLayout(null);
		}

		private void OnTextBufferChanged(object sender, Microsoft.VisualStudio.Text.TextContentChangedEventArgs e)
		{
			List<EditorDocument> list = null;
			foreach (Microsoft.VisualStudio.Text.ITextChange current in e.Changes)
			{
				if (current.LineCountDelta != 0)
				{
					if (list == null)
					{
						list = new List<EditorDocument>();
					}
					Microsoft.VisualStudio.Text.ITextSnapshotLine lineFromPosition = e.Before.GetLineFromPosition(current.OldSpan.Start);
					if (lineFromPosition != null)
					{
						list.Add(new EditorDocument
						{
							Line = lineFromPosition.LineNumber,
							LineDelta = current.LineCountDelta,
							AtLineStart = (current.OldSpan.Start - lineFromPosition.Start == 0)
						});
					}
				}
			}
			if (list != null)
			{
				this.UpdateLayout(list.ToArray());
				// Reset after UpdateLayout stored the current top, so the next LayoutChanged event
				// is not filtered out.
				this.lastViewportTop = -1.0;
			}
		}

		private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			if (!this.host.Element.IsLoaded)
			{
				return;
			}
			// Skips events where the viewport did not move and at most one line was reformatted,
			// such as typing inside one line.
			if (this.view.ViewportTop == this.lastViewportTop && e.NewOrReformattedLines.Count < 2)
			{
				return;
			}
			this.UpdateLayout(null);
		}

		private void UpdateLayout(EditorDocument[] changes)
		{
			if (this.disposed)
			{
				return;
			}
			try
			{
				double viewportTop = this.view.ViewportTop;
				double viewportBottom = this.view.ViewportBottom;
				// Stored before the loaded check, so OnLayoutChanged compares against the last
				// attempted top even when measuring is skipped.
				this.lastViewportTop = viewportTop;
				if (!this.view.VisualElement.IsLoaded || !this.host.Element.IsLoaded)
				{
					return;
				}
				int lineIndex = -1;
				bool layoutChanged = false;
				foreach (ITextViewLine current in this.view.TextViewLines)
				{
					double textTop = current.TextTop;
					double textBottom = current.TextBottom;
					// Lines wholly above the viewport are skipped, and the loop stops at the first
					// line starting below its bottom.
					if (textTop > viewportBottom)
					{
						break;
					}
					if (textBottom >= viewportTop)
					{
						// Line coordinates are relative to the text, so subtracting ViewportTop
						// makes them relative to the view element before they are mapped into the
						// host element. Example: TextTop 520 with ViewportTop 500 becomes y 20 in
						// the view.
						Point point = this.view.VisualElement.TranslatePoint(new Point(0.0, current.TextTop - viewportTop), this.host.Element);
						double y = point.Y;
						point = this.view.VisualElement.TranslatePoint(new Point(0.0, current.TextBottom - viewportTop), this.host.Element);
						double y2 = point.Y;
						lineIndex++;
						DocumentChangeInfo existing;
						DocumentChangeInfo layout = new DocumentChangeInfo
						{
							Top = y,
							Height = y2 - y,
							Line = current.Start.Snapshot.GetLineNumberFromPosition(current.Start.Position)
						};

						// Entries are compared index by index, and an equal entry leaves
						// layoutChanged untouched, so an unchanged screen sends no notification.
						if (lineIndex < this.lineLayouts.Count)
						{
							existing = this.lineLayouts[lineIndex];
							if (existing.Equals(layout))
							{
								continue;
							}
						}
						layoutChanged = true;
						if (lineIndex < this.lineLayouts.Count)
						{
							this.lineLayouts[lineIndex] = layout;
						}
						else
						{
							this.lineLayouts.Add(layout);
						}
					}
				}
				// lineIndex was the last used index; incrementing gives the count of visible lines, and
				// surplus old entries are trimmed.
				if (this.lineLayouts.Count > ++lineIndex)
				{
					this.lineLayouts.RemoveRange(lineIndex, this.lineLayouts.Count - lineIndex);
					layoutChanged = true;
				}
				if (layoutChanged || changes != null)
				{
					this.host.OnDocumentLayoutChanged(changes, this.lineLayouts.ToArray());
				}
			}
			catch (Exception ex)
			{
				// Any exception, for example from TranslatePoint, is logged rather than thrown out
				// of the editor event handler.
				Diagnostics2.Log.Error(ex, "failed to translate editor line layout");
			}
		}
	}

	public readonly IWpfTextViewHost ViewHost;

	/// <summary>
	/// Set once by TryFindMultiViewHost and never cleared; while it is null, attached elements are
	/// queued.
	/// </summary>
	private DockPanel multiViewHost;

	private List<EditorElementLayer.PendingElement> pendingElements;

	public EditorElementLayer(IWpfTextViewHost viewHost)
	{
		this.ViewHost = viewHost;
		// If the host control is not yet inside such a panel, the search is retried each time the
		// control raises Loaded.
		if (!this.TryFindMultiViewHost())
		{
			viewHost.HostControl.Loaded += new RoutedEventHandler(this.OnHostControlLoaded);
		}
	}

	private void OnHostControlLoaded(object sender, RoutedEventArgs e)
	{
		if (this.TryFindMultiViewHost())
		{
			// Taking the list atomically clears it, so AttachWpfBar inserts directly from now on
			// instead of re-queuing.
			List<EditorElementLayer.PendingElement> list = Interlocked.Exchange<List<EditorElementLayer.PendingElement>>(ref this.pendingElements, null);
			if (list != null)
			{
				foreach (EditorElementLayer.PendingElement current in list)
				{
					this.AttachWpfBar(current.Element, current.AppendAtEnd);
				}
			}
		}
	}

	private bool TryFindMultiViewHost()
	{
		if (this.multiViewHost != null)
		{
			return true;
		}
		for (DependencyObject dependencyObject = this.ViewHost.HostControl; dependencyObject != null; dependencyObject = VisualTreeHelper.GetParent(dependencyObject))
		{
			DockPanel dockPanel = dependencyObject as DockPanel;
			if (dockPanel != null && dependencyObject.GetType().Name == "WpfMultiViewHost")
			{
				this.multiViewHost = dockPanel;
				return true;
			}
		}
		return false;
	}

	public Control HostControl
	{
		get
		{
			return this.ViewHost.HostControl;
		}
	}

	public IDisposable AttachWpfBar(FrameworkElement element, bool appendAtEnd)
	{
		// Install runs on every call, so a queued element goes through it again when it is
		// replayed.
		AppHost.GUIService.Install(element);
		if (this.multiViewHost == null)
		{
			if (this.pendingElements == null)
			{
				this.pendingElements = new List<EditorElementLayer.PendingElement>();
			}
			this.pendingElements.Add(new EditorElementLayer.PendingElement(element, appendAtEnd));
		}
		else
		{
			if (appendAtEnd)
			{
				// With appendAtEnd, the element goes before the first child from another assembly,
				// i.e. after elements from its own assembly. If every child comes from that
				// assembly, it is appended after them.
				int insertIndex = this.multiViewHost.Children.Count;
				for (int i = 0; i < this.multiViewHost.Children.Count; i++)
				{
					if (this.multiViewHost.Children[i].GetType().Assembly != element.GetType().Assembly)
					{
						insertIndex = i;
						break;
					}
				}
				try
				{
					this.multiViewHost.Children.Insert(insertIndex, element);
				}
				catch
				{
				}
			}
			else
			{
				// Without appendAtEnd, the element becomes the first child of the panel.
				this.multiViewHost.Children.Insert(0, element);
			}
			IDocumentView ht = element as IDocumentView;
			if (ht != null)
			{
				// The tracker is not stored; the view and host events it subscribes to keep it
				// reachable until the host raises Disposed.
				new EditorElementLayer.LineLayoutTracker(this.ViewHost.TextView, ht);
			}
		}
		return new EditorElementLayer.ElementHandle(this, element);
	}
}
