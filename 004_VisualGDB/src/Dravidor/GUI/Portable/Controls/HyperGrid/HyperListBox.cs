/*
 * A virtualized list box that realizes containers only for the rows that fit in the viewport. It
 * wraps an IList items source in an adapter and tracks the top row with a tracked reference. The
 * nested items area walks forward from that row and reuses or creates containers until the height
 * is filled. Each completed pass reports back to the outer control, which sizes the scroll bars
 * and re-measures once when the set of visible bars changes. Selection is held as a tracked
 * focused item plus an optional multi-selection set, and it is kept in step with the two-way
 * SelectedItem property through a recursion breaker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AttachedProperties;
using System.Windows.Media;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Tools;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using System.Windows.Input;
using Dravidor.GUI.Portable.Controls.Trees;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	public class HyperListBox : PortableAdvancedControl, IElementWithFocusHook
	{
		/// <summary>
		/// The child that creates, lays out and hosts the item containers. Scrolling, keyboard
		/// navigation and selection state are all delegated to it.
		/// </summary>
		readonly ItemsArea _ItemsArea;

		/// <summary>
		/// An optional header, set at most once through SetHeader. It is measured at its natural
		/// size and placed above the items area.
		/// </summary>
		FrameworkElement _Header;
		AdvancedScrollBar _VerticalScrollBar;
		AdvancedScrollBar _HorizontalScrollBar;

		/// <summary>
		/// Adapter over the current ItemsSource when that value is an IList, otherwise null. Its
		/// HandleEvent subscription is moved to each new adapter in ReplaceVirtualItemsSource.
		/// </summary>
		IVirtualItemsSource _VirtualItemsSource;

		/// <summary>
		/// Incremented when the first visible item changes or the collection changes.
		/// ScrollBarDeadlockBreaker compares against it, so a bar shown during one generation stays
		/// shown until the next one starts.
		/// </summary>
		int _UserActionGeneration;

		public static readonly StyledProperty<bool> AllowMultiSelectionProperty = PortablePropertyFactory<bool>.Register<HyperListBox>("AllowMultiSelection", false);
		public static readonly StyledProperty<Thickness> ItemMarginProperty = PortablePropertyFactory<Thickness>.Register<HyperListBox>("ItemMargin", new Thickness());
		public static readonly StyledProperty<Thickness> ItemPaddingProperty = PortablePropertyFactory<Thickness>.Register<HyperListBox>("ItemPadding", new Thickness());
		public static readonly StyledProperty<IEnumerable> ItemsSourceProperty = PortablePropertyFactory<IEnumerable>.Register<HyperListBox>("ItemsSource", null);
		public static readonly StyledProperty<DataTemplate> ItemTemplateProperty = PortablePropertyFactory<DataTemplate>.Register<HyperListBox>("ItemTemplate", null);
		/// <summary>
		/// Two-way property. Outside changes are forwarded to the adapter as selection requests,
		/// and the items area writes its focused item back through PropagateSelectedItem.
		/// </summary>
		public static readonly StyledProperty<object> SelectedItemProperty = PortablePropertyFactory<object>.Register<HyperListBox>("SelectedItem", null, PortablePropertyFlags.IsTwoWay);
		public static readonly StyledProperty<bool> FrameOnlySelectionProperty = PortablePropertyFactory<bool>.Register<HyperListBox>("FrameOnlySelection", false,
			PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);
		public static readonly StyledProperty<Style> ItemContainerStyleProperty = PortablePropertyFactory<Style>.Register<HyperListBox>("ItemContainerStyle", null);
		public static readonly StyledProperty<bool> CollapseHeaderProperty = PortablePropertyFactory<bool>.Register<HyperListBox>("CollapseHeader", false);

		public bool AllowMultiSelection
		{
			get { return AllowMultiSelectionProperty.GetValue(this); }
			set { AllowMultiSelectionProperty.SetValue(this, value); }
		}

		public Thickness ItemMargin
		{
			get { return ItemMarginProperty.GetValue(this); }
			set { ItemMarginProperty.SetValue(this, value); }
		}

		public Thickness ItemPadding
		{
			get { return ItemPaddingProperty.GetValue(this); }
			set { ItemPaddingProperty.SetValue(this, value); }
		}

		public IEnumerable ItemsSource
		{
			get { return ItemsSourceProperty.GetValue(this); }
			set { ItemsSourceProperty.SetValue(this, value); }
		}

		public DataTemplate ItemTemplate
		{
			get { return ItemTemplateProperty.GetValue(this); }
			set { ItemTemplateProperty.SetValue(this, value); }
		}

		public object SelectedItem
		{
			get { return SelectedItemProperty.GetValue(this); }
			set { SelectedItemProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Derives the selection mode from the last known key modifiers when multi-selection is
		/// allowed. Ctrl+Shift gives AddRange, Shift gives ReplaceRange, Ctrl gives Toggle, and no
		/// modifier gives None.
		/// </summary>
		public MultiSelectionMode CurrentMultiSelectionMode
		{
			get
			{
				if (!AllowMultiSelection)
					return MultiSelectionMode.None;
				// Only the Control and Shift bits take part. For example, Ctrl+Alt masks down to
				// Control and yields Toggle.
				switch (LastKnownKeyModifiers & (PortableKeyModifiers.Control | PortableKeyModifiers.Shift))
				{
					case PortableKeyModifiers.Control | PortableKeyModifiers.Shift:
						return MultiSelectionMode.AddRange;

					case PortableKeyModifiers.Shift:
						return MultiSelectionMode.ReplaceRange;

					case PortableKeyModifiers.Control:
						return MultiSelectionMode.Toggle;
				}
				return MultiSelectionMode.None;
			}
		}

		public bool FrameOnlySelection
		{
			get { return FrameOnlySelectionProperty.GetValue(this); }
			set { FrameOnlySelectionProperty.SetValue(this, value); }
		}

		public Style ItemContainerStyle
		{
			get { return ItemContainerStyleProperty.GetValue(this); }
			set { ItemContainerStyleProperty.SetValue(this, value); }
		}

		/// <summary>
		/// If true, item width is not expanded to fill all available space (even if Horizontal alignment is stretch)
		/// </summary>
		public bool ConserveWidth { get; set;}

		public ContextMenu ItemMenu { get; set; }
		
		public bool CollapseHeader
		{
			get { return CollapseHeaderProperty.GetValue(this); }
			set { CollapseHeaderProperty.SetValue(this, value); }
		}

		public Binding OpacityBinding
		{
			get;
			set;
		}

		public HyperListBox()
		{
			// The property is looked up by reflection and set only where this type exposes it. The
			// null-conditional call skips the assignment when the lookup fails.
			GetType().GetProperty("UseLayoutRounding")?.SetValue(this, true);			
			Children.Add(_ItemsArea = new ItemsArea(this));
			Children.Add(_VerticalScrollBar = new AdvancedScrollBar { Orientation = Orientation.Vertical, Width = GUITools.VerticalScrollBarWidth });
			Children.Add(_HorizontalScrollBar = new AdvancedScrollBar { Orientation = Orientation.Horizontal, Height = GUITools.HorizontalScrollBarHeight });
			_HorizontalScrollBar.AdvancedScrollBarScrolled += _HorizontalScrollBar_AdvancedScrollBarScrolled;
			_VerticalScrollBar.AdvancedScrollBarScrolled += _VerticalScrollBar_AdvancedScrollBarScrolled;
			// Lets the items area take over arrow, page and wheel actions on the vertical bar so
			// that they move by whole items instead of by raw scroll value.
			_VerticalScrollBar.FilterScrollBarAction += _VerticalScrollBar_FilterScrollBarAction;
			// Right-button presses are routed here because the item containers may not report them
			// through the normal click path.
			PreviewMouseDown += HyperListBox_PreviewMouseDown;
			Focusable = true;
		}

		/// <summary>
		/// For a right-button press, walks up the visual stack from the event source to the nearest
		/// item container and handles it like a click on that item. Presses outside any container
		/// are ignored.
		/// </summary>
		void HyperListBox_PreviewMouseDown(object sender, PointerPressedEventArgs e)
		{
			if (e.GetPointerUpdateKind() == PointerUpdateKind.RightButtonPressed)
				foreach (var item in (e.Source as DependencyObject).WalkVisualStack())
					if (item is HyperGridBoxItem hgi)
					{
						OnItemClicked(hgi, e.GetPointerUpdateKind());
						break;
					}
		}

		/// <summary>
		/// Only one header is allowed, and a second call throws. The header joins Children so that
		/// it takes part in this control's measure and arrange.
		/// </summary>
		protected void SetHeader(FrameworkElement header)
		{
			if (_Header != null)
				throw new InvalidOperationException("Header is already set");
			_Header = header;
			Children.Add(header);
		}

		/// <summary>
		/// Exceptions from the items area are reported here rather than passed up into the scroll
		/// bar's event dispatch.
		/// </summary>
		void _VerticalScrollBar_FilterScrollBarAction(object sender, ScrollBarActionEventArgs e)
		{
			try
			{
				_ItemsArea.FilterSpecialScrollBarEvent(e);
			}
			catch(Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		/// <summary>
		/// Bars requested by the most recent forward layout pass. MeasureOverride compares this
		/// with the _Show* flags to decide whether to run a second measure iteration.
		/// </summary>
		RequestedScrollBars _ScrollBarsRequestedByLastLayoutPass;

		/// <summary>
		/// These are mutable structs stored in fields, so ShouldShowBar updates the stored
		/// generation in place. Copying one to a local would lose that update.
		/// </summary>
		ScrollBarDeadlockBreaker _HorizontalScrollGuard, _VerticalScrollGuard;
		/// <summary>
		/// Dragging the vertical bar repositions the first visible item from the new scroll value
		/// and triggers a new layout pass.
		/// </summary>
		void _VerticalScrollBar_AdvancedScrollBarScrolled(object sender, AdvancedScrollBarScrolledEventArgs e)
		{
			try
			{
				_ItemsArea.NavigateBasedOnScrollBarEvent(e);
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		/// <summary>
		/// Horizontal scrolling needs only a re-arrange, because ArrangeOverride shifts every row
		/// by XOffset and no remeasure is required.
		/// </summary>
		private void _HorizontalScrollBar_AdvancedScrollBarScrolled(object sender, AdvancedScrollBarScrolledEventArgs e)
		{
			_ItemsArea.InvalidateArrange();
			_Header?.InvalidateArrange();
		}

		/// <summary>
		/// Arrow, Page and Home/End keys map to selection moves. Any other key leaves the event
		/// unhandled.
		/// </summary>
		protected override void OnPortableKeyboardEvent(KeyHandledEventArgs evt)
		{
			base.OnPortableKeyboardEvent(evt);
			switch (evt)
			{
				case KeyHandledEventArgs.KeyDownEventArgs kbd:
					{
						if (kbd.Code == PortableKeyCode.Up)
							_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.Up);
						else if (kbd.Code == PortableKeyCode.Down)
							_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.Down);
						else if (kbd.Code == PortableKeyCode.PageUp)
							_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.PageUp);
						else if (kbd.Code == PortableKeyCode.PageDown)
							_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.PageDown);
						else if (kbd.Code == PortableKeyCode.Home)
							_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.Home);
						else if (kbd.Code == PortableKeyCode.End)
							_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.End);
						else
							break;
						// Reached only for a matched key, because the else branch breaks out of
						// the switch first.
						evt.Handled = true;
					}
					break;

			}
		}

		/// <summary>
		/// When a border is present, the rectangle is inset by half the pen thickness so the stroke
		/// lies inside the bounds. With thickness 2 and width 100, the rect spans from 1 to 99 and
		/// the stroke covers 0 to 100.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			
			if (BorderBrush != null)
			{
				var thickness = BorderThickness.Left;   //Even if borders of individual edges are different, OnRender cannot render them correctly anyway
				if (thickness > 0)
				{
					drawingContext.DrawRectangle(Background,new Pen(BorderBrush, thickness), new Rect(thickness/2, thickness/2, GetActualWidth() - thickness, GetActualHeight() - thickness));
					return;
				}
			}
			// With no border brush, or a left thickness of zero, only the background is filled
			// across the full bounds.
			drawingContext.DrawRectangle(Background, null, new Rect(0,0, GetActualWidth(),GetActualHeight()));
		}


		/// <summary>
		/// Derived controls can return a context that lines up row widths across a pass. With null,
		/// each row is sized independently and no inter-row spacing is added.
		/// </summary>
		protected virtual ISharedLayoutContext CreateSharedLayoutContext(int layoutGeneration) => null;

		/// <summary>
		/// Passes a snapshot array of the selected items, taken from the multi-selection set or
		/// from the single focused item.
		/// </summary>
		private void RaiseSelectionChangedEvent()
		{
			SelectionChanged?.Invoke(this, new HyperListBoxSelectionChangedEventArgs(_ItemsArea.AllSelectedItems));
		}

		public object[] SelectedItems => _ItemsArea.AllSelectedItems;

		/// <summary>
		/// Called after every items-area arrange with the last pass, the horizontal offset and that
		/// pass's shared layout context.
		/// </summary>
		protected virtual void OnItemsArranged(ItemsArea.LayoutPassSummary lastLayoutPass, double xOffset, ISharedLayoutContext lastLayoutContext) { }
		protected double XOffset => _HorizontalScrollBar.Value;

		public event EventHandler<LayoutPassCompletedEventArgs> LayoutPassCompleted;
		/// <summary>
		/// Converts a forward pass summary into scroll bar ranges. The horizontal bar is needed
		/// only when content is at least one pixel wider than the visible width: 520.4 against 520
		/// gives 0.4, so no bar is shown. Both decisions go through the deadlock guards.
		/// </summary>
		protected void OnLayoutPassCompleted(ItemsArea.LayoutPassSummary summary, bool isScrollBarOnly)
		{
			RequestedScrollBars needBars = new RequestedScrollBars
			{
				Horizontal = _HorizontalScrollGuard.ShouldShowBar((summary.FinalSize.Width - VisibleItemsAreaWidth) >= 1, _UserActionGeneration),
				Vertical = _VerticalScrollGuard.ShouldShowBar(summary.ScrollBarModel.NeedsBar, _UserActionGeneration)
			};
			
			// The horizontal range runs from 0 to the overflow, with the visible width as the
			// viewport. 800 content on 500 visible gives MaxValue 300.
			if (needBars.Horizontal)
			{
				_HorizontalScrollBar.MaxValue = summary.FinalSize.Width - VisibleItemsAreaWidth;
				_HorizontalScrollBar.ViewportSize = VisibleItemsAreaWidth;
			}
			else
			{
				_HorizontalScrollBar.MaxValue = 0;
				_HorizontalScrollBar.ViewportSize = 0;
			}

			// Vertical values come straight from the model the items source computed for this
			// pass.
			if (needBars.Vertical)
			{
				_VerticalScrollBar.MaxValue = summary.ScrollBarModel.MaxValue;
				_VerticalScrollBar.ViewportSize = summary.ScrollBarModel.ViewportSize;
				_VerticalScrollBar.Value = summary.ScrollBarModel.Value;
			}
			else
			{
				// A hidden vertical bar gets a zero range and viewport, and its Value is left
				// untouched.
				_VerticalScrollBar.MaxValue = _VerticalScrollBar.ViewportSize = 0;
			}

			// If the pass wants a different set of bars than the one currently shown, the outer
			// measure must run again so that the items area gets its new size.
			_ScrollBarsRequestedByLastLayoutPass = needBars;
			if(_ScrollBarsRequestedByLastLayoutPass.Horizontal != _ShowHorizontalScrollBar || _ScrollBarsRequestedByLastLayoutPass.Vertical != _ShowVerticalScrollBar)
				InvalidateMeasure();
			// Subscribers get the data items of the presented rows, or null when the pass
			// presented nothing.
			LayoutPassCompleted?.Invoke(this, new LayoutPassCompletedEventArgs(summary.PresentedItems?.Select(x => x.Item).ToArray()));
		}
		/// <summary>
		/// Shared by PropagateSelectedItem and the SelectedItem change handler. While the items
		/// area writes SelectedItem, the handler sees Proceed as false, so the value does not loop
		/// back into the adapter as a new request.
		/// </summary>
		private RecursionBreaker _SelectionPropagationMonitor = new RecursionBreaker();
		void PropagateSelectedItem(object item)
		{
			using(_SelectionPropagationMonitor.EnsureNotRunningAlready())
				if (item != SelectedItem)
					SelectedItem = item;
		}

		public event EventHandler<IsItemSelectableEventArgs> IsItemSelectable;

		/// <summary>
		/// With no handlers every item is selectable. With handlers, the final IsSelectable after
		/// all of them run decides, and it starts as true.
		/// </summary>
		internal bool ComputeIsItemSelectable(object item)
		{
			if (IsItemSelectable == null)
				return true;
			
			var args = new IsItemSelectableEventArgs(item);
			IsItemSelectable?.Invoke(this, args);
			return args.IsSelectable;
		}

		/// <summary>
		/// Detaches the old adapter, wraps the new list, and replays the current SelectedItem so it
		/// is looked up in the new collection. A null list leaves no source, and the next pass
		/// presents nothing.
		/// </summary>
		void ReplaceVirtualItemsSource(IList newList)
		{
			if (_VirtualItemsSource != null)
				_VirtualItemsSource.HandleEvent -= OnVirtualItemsSourceChanged;
			if (newList != null)
			{
				var adapter = new VirtualItemsSourceAdapter(newList);
				_VirtualItemsSource = adapter;
				_VirtualItemsSource.HandleEvent += OnVirtualItemsSourceChanged;
				var item = SelectedItem;
				if (item != null)
					adapter.RequestNewItemSelection(item);
			}
			else
				_VirtualItemsSource = null;
			// Tries to keep the existing rows first, and falls back to a full invalidation only
			// when they no longer match.
			InvalidateIfCollectionChanged();
		}

		protected override void OnPropertyChanged(PortablePropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.MatchesProperty(ItemsSourceProperty))
			{
				// When both the old and new values are lists, the existing adapter is retargeted
				// in place, so its event subscription stays as it is.
				if (e.NewValue is IList newList)
				{
					if (_VirtualItemsSource is VirtualItemsSourceAdapter adapter)
					{
						adapter.ReplaceCollection(newList);
						return;
					}
				}
				// Covers null and non-list values as well, both of which end up with a null
				// source.
				ReplaceVirtualItemsSource(e.NewValue as IList);
			}
			else if (e.MatchesProperty(PaddingProperty))
			{
				// The control's Padding becomes the items area's margin, so it insets the rows
				// only and not the header or the scroll bars.
				if (e.NewValue is Thickness thickness)
					_ItemsArea.Margin = thickness;
			}
			else if (e.MatchesProperty(SelectedItemProperty))
			{
				// Outside changes to SelectedItem become adapter selection requests. The change is
				// skipped when it came from the items area itself, which holds the scope, or when
				// there is no list adapter.
				using (var scope = _SelectionPropagationMonitor.EnsureNotRunningAlready())
				{
					if (!scope.Proceed)
						return;
					if (!(_VirtualItemsSource is VirtualItemsSourceAdapter adapter))
						return;
					adapter.RequestNewItemSelection(e.NewValue);
				}
			}
			else if (e.MatchesProperty(FrameOnlySelectionProperty))
			{
				if (e.NewValue is bool flag)
					_ItemsArea.AutoPropagatedProperties.ApplyFrameOnlySelectionMode(flag);
			}
			else if (e.MatchesProperty(ItemPaddingProperty))
			{
				if (e.NewValue is Thickness thickness)
					_ItemsArea.AutoPropagatedProperties.ApplyItemPadding(thickness);
			}
			else if (e.MatchesProperty(ItemMarginProperty))
			{
				if (e.NewValue is Thickness thickness)
					_ItemsArea.AutoPropagatedProperties.ApplyItemMargin(thickness);
			}
			else if (e.MatchesProperty(CollapseHeaderProperty))
			{
				if (e.NewValue is bool flag)
				{
					// Collapsing hides the header element. Its measured height then feeds into
					// layout as whatever the header reports.
					_Header?.SetVisibilityPortable(!flag);
				}
			}
		}

		/// <summary>
		/// Routes adapter notifications. Selection requests go to the items area, and structural
		/// changes go through the reuse-or-invalidate path.
		/// </summary>
		private void OnVirtualItemsSourceChanged(IVirtualItemsSource sender, VirtualItemsSourceEventArgs args)
		{
			if (args is VirtualItemsSourceEventArgs.ItemSelectionRequested isr)
				_ItemsArea.SetSelectedItemFromBinding(isr);
			else if (args is VirtualItemsSourceEventArgs.CollectionChanged)
				InvalidateIfCollectionChanged();
		}

		/// <summary>
		/// If every presented row still maps to the same item in sequence, only scroll state is
		/// refreshed. Otherwise the area is flagged as changed and both levels are remeasured.
		/// </summary>
		void InvalidateIfCollectionChanged()
		{
			if (_ItemsArea.TryReuseExistingPresenters())
				return;
			_ItemsArea.OnCollectionChanged();
			InvalidateMeasure();
		}

		/// <summary>
		/// Width left for rows after subtracting the vertical bar and the left and right borders.
		/// It is set during measure and used to decide horizontal overflow.
		/// </summary>
		protected double VisibleItemsAreaWidth { get; private set; } 
		bool _ShowVerticalScrollBar, _ShowHorizontalScrollBar;
		/// <summary>
		/// Runs at most two iterations. The first measures with the current bar visibility. If the
		/// resulting pass requested different bars, those are adopted and the second iteration
		/// returns whatever it measures, which prevents an endless show/hide loop.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			var constraint2 = new Size(double.PositiveInfinity, double.PositiveInfinity);
			var borders = BorderThickness;
			double borderX = borders.Left + borders.Right;
			double borderY = borders.Top + borders.Bottom;

			// A height above 65536, which includes infinity, is replaced by 100. This keeps an
			// unbounded parent from making the pass realize every item, so such a list shows a
			// 100-pixel viewport.
			if(constraint.Height > 65536)
				constraint = new Size(constraint.Width, 100);
			for (int i = 0; ; i++)
			{
				// Header and bars are measured with unlimited space to get their natural sizes.
				_Header?.Measure(constraint2);
				if (_ShowHorizontalScrollBar)
					_HorizontalScrollBar.Measure(constraint2);
				if (_ShowVerticalScrollBar)
					_VerticalScrollBar.Measure(constraint2);

				double headerHeight = _Header?.DesiredSize.Height ?? 0;
				double hBarHeight = _ShowHorizontalScrollBar ? _HorizontalScrollBar.DesiredSize.Height : 0;
				double ancillaryHeight = headerHeight + hBarHeight + borderY;
				double vBarWidth = _ShowVerticalScrollBar ? _VerticalScrollBar.DesiredSize.Width : 0;

				double ancillaryWidth = vBarWidth + borderX;

				// Example: a constraint width of 300, a 17-pixel bar and borders of 1+1 leave 281
				// for the rows.
				VisibleItemsAreaWidth = Math.Max(0, constraint.Width - ancillaryWidth);
				var constraint3 = new Size(VisibleItemsAreaWidth, Math.Max(0, constraint.Height - ancillaryHeight));

				_ItemsArea.Measure(constraint3);
				// Returns on the second iteration unconditionally, or on the first when the
				// measured pass agreed with the bars already shown.
				if (i > 0 || _ScrollBarsRequestedByLastLayoutPass.Horizontal == _ShowHorizontalScrollBar && _ScrollBarsRequestedByLastLayoutPass.Vertical == _ShowVerticalScrollBar)
				{
					return new Size(_ItemsArea.DesiredSize.Width + ancillaryWidth, _ItemsArea.DesiredSize.Height + ancillaryHeight);
				}

				_ShowHorizontalScrollBar = _ScrollBarsRequestedByLastLayoutPass.Horizontal;
				_ShowVerticalScrollBar = _ScrollBarsRequestedByLastLayoutPass.Vertical;
				// Once the horizontal bar goes away the content could stay shifted with no way to
				// scroll back, so the offset is reset to zero.
				if (!_ShowHorizontalScrollBar && XOffset != 0)
					_HorizontalScrollBar.Value = 0;
				//Do a second pass to re-layout the items area
			}
		}

		/// <summary>
		/// The header spans the top inner width. The vertical bar sits on the right below the
		/// header, and the horizontal bar sits along the bottom, left of the vertical bar. Example:
		/// at 300x200 with border 1, header 20 and both bars 17, the items area becomes (1, 21,
		/// 281, 161).
		/// </summary>
		protected override Size ArrangeOverride(Size finalSize)
		{
			var borders = BorderThickness;

			double scrollBarWidth = _ShowVerticalScrollBar ? _VerticalScrollBar.DesiredSize.Width : 0;
			double bottomScrollBarHeight = _ShowHorizontalScrollBar ? _HorizontalScrollBar.DesiredSize.Height : 0;

			double headerHeight = _Header?.DesiredSize.Height ?? 0;

			double realWidth = Math.Max(0, finalSize.Width - (borders.Left + borders.Right));
			double realHeight = Math.Max(0, finalSize.Height - (borders.Top + borders.Bottom));

			_Header?.Arrange(new Rect(borders.Left, borders.Top, Math.Max(0, finalSize.Width - borders.Left - borders.Right), headerHeight));


			// Visibility is applied here from the flags decided during measure, so a bar appears
			// or disappears only after a measure that chose it.
			_VerticalScrollBar.SetVisibilityPortable(_ShowVerticalScrollBar);
			if (_ShowVerticalScrollBar)
				_VerticalScrollBar.Arrange(new Rect(finalSize.Width - scrollBarWidth - borders.Right, borders.Top + headerHeight, scrollBarWidth, Math.Max(0, realHeight - headerHeight)));

			_HorizontalScrollBar.SetVisibilityPortable(_ShowHorizontalScrollBar);
			if (_ShowHorizontalScrollBar)
				_HorizontalScrollBar.Arrange(new Rect(borders.Left, finalSize.Height - bottomScrollBarHeight - borders.Bottom, realWidth - scrollBarWidth, bottomScrollBarHeight));

			double vpHeight = Math.Max(0, realHeight - headerHeight - bottomScrollBarHeight);
			var itemsAreaRect = new Rect(borders.Left, borders.Top + headerHeight, realWidth - scrollBarWidth, vpHeight);
			_ItemsArea.Arrange(itemsAreaRect);
			// Overlays receive the items rectangle and the overall size minus the bar areas.
			ArrangeOverlays(itemsAreaRect, new Size(finalSize.Width - scrollBarWidth, finalSize.Height - bottomScrollBarHeight));

			return finalSize;
		}

		protected virtual void ArrangeOverlays(Rect itemsArea, Size finalSize) { }
		

		/// <summary>
		/// Invalidates only the items area, which reruns its layout pass, and through it the scroll
		/// bar update.
		/// </summary>
		public void RequestLayoutPass() => _ItemsArea.InvalidateMeasure();

		/// <summary>
		/// On the first time the control becomes visible, asks the enclosing list box for a layout
		/// pass. Later visibility changes are ignored because the captured flag stays true.
		/// </summary>
		public static IDisposable InstallInvalidationWorkaround(Control control)
		{
			bool handled = false;
			return control.MonitorVisibility(isVisible =>
			{
				if (isVisible && !handled)
				{
					handled = true;
					RequestLayoutPassIfContains(control);
				}
			});
		}

		/// <summary>
		/// Uses the first HyperListBox found while walking the visual stack from the control.
		/// Nothing happens if there is none.
		/// </summary>
		public static void RequestLayoutPassIfContains(FrameworkElement control) => control.WalkVisualStack().OfType<HyperListBox>().FirstOrDefault()?.RequestLayoutPass();

		public event EventHandler<HyperListBoxItemClickedEventArgs> ItemClicked;

		/// <summary>
		/// A left or right press updates the selection, unless the clicked item already belongs to
		/// a multi-item selection. In that case only a left release applies it. Example: with A, B
		/// and C selected and no modifiers, pressing on B keeps all three, and releasing on B
		/// collapses the selection to B.
		/// </summary>
		internal void OnItemClicked(HyperGridBoxItem item, PointerUpdateKind kind)
		{
			bool refocus = false;
			if (kind == PointerUpdateKind.LeftButtonPressed || kind == PointerUpdateKind.RightButtonPressed)
			{
				refocus = true;
				var selectedItems = _ItemsArea.AllSelectedItems;
				if (selectedItems != null && selectedItems.Length > 1)
				{
					if (selectedItems.Contains(item?.DataContext))
						refocus = false;
				}
			}
			if (kind == PointerUpdateKind.LeftButtonReleased)
			{
				var selectedItems = _ItemsArea.AllSelectedItems;
				if (selectedItems != null && selectedItems.Length > 1)
				{
					if (selectedItems.Contains(item?.DataContext))
						refocus = true;
				}
			}
			if (refocus)
				_ItemsArea.UpdateFocusAndSelectionForItem(item, ItemsArea.FocusChangeOriginator.Mouse);

			// Raised for every pointer kind, whether or not the selection changed.
			ItemClicked?.Invoke(this, new HyperListBoxItemClickedEventArgs(item, kind));
		}
		
		/// <summary>
		/// Default returns null. Derived controls may supply a presenter for an item's content.
		/// </summary>
		internal virtual IItemContentPresenter CreateItemContentPresenter(DataTemplate template, object item) => null;

		public event EventHandler<HyperListBoxSelectionChangedEventArgs> SelectionChanged;

		/// <summary>
		/// Present only while item dragging is enabled. Clearing it disposes it together with its
		/// LocateDraggedItem subscription.
		/// </summary>
		DragController _DragController;

		/// <summary>
		/// Assigning the current value does nothing. Any change disposes the old controller, and
		/// true creates a fresh one bound to the items area.
		/// </summary>
		public bool AllowDraggingItems
		{
			get
			{
				return _DragController != null;
			}
			set
			{
				if (value == AllowDraggingItems)
					return;
				ActionDisposable.DisposeAndClear(ref _DragController);
				if (value)
				{
					_DragController = new DragController(_ItemsArea);
					_DragController.LocateDraggedItem += _DragController_LocateDraggedItem;
				}
			}
		}

		/// <summary>
		/// When set, a forward pass that reaches the end engages auto-scroll, and later collection
		/// changes jump to the end. Panning or dragging the scroll bar disengages it.
		/// </summary>
		public bool AutoScrollToEnd { get; set; }
		public event EventHandler<ToggleItemsCheckedEventArgs<ITreeItem>> ToggleItemsChecked;

		private void _DragController_LocateDraggedItem(object sender, LocateDraggedItemEventArgs e)
		{
			LocateDraggedItem?.Invoke(this, e);
		}

		public event EventHandler<PreviewItemKeyDownArgs> PreviewItemKeyDown;
		public event EventHandler<ItemTextInputArgs> ItemTextInput;

		/// <summary>
		/// The key is translated into a shortcut only when there are subscribers, and IsHandled is
		/// copied back to the WPF event. Space with ToggleItemsChecked subscribers raises that
		/// event for the selected tree items and marks the key handled, even if a preview handler
		/// already did.
		/// </summary>
		internal void RaisePreviewItemKeyDown(HyperGridBoxItem item, KeyEventArgs e)
		{
			if (PreviewItemKeyDown != null)
			{
				var shortcut = PortableKeyboard.TranslateKeyEvent(e).ToKeyInput();
				var args = new PreviewItemKeyDownArgs(item, shortcut);
				PreviewItemKeyDown?.Invoke(this, args);
				if (args.IsHandled)
					e.Handled = true;
			}

			if (e.Key == Key.Space && ToggleItemsChecked != null)
			{
				var selected = SelectedItems.OfType<ITreeItem>().ToArray();
				ToggleItemsChecked(this, new ToggleItemsCheckedEventArgs<ITreeItem>(selected));
				e.Handled = true;
			}
		}

		internal void RaiseItemTextInput(HyperGridBoxItem item, string text)
		{
			ItemTextInput?.Invoke(this, new ItemTextInputArgs(item, text));
		}

		/// <summary>
		/// Only the sign of the delta counts: +5 moves one row down, and 0 does nothing.
		/// </summary>
		public void MoveSelection(int listBoxIndexDelta)
		{
			if (listBoxIndexDelta > 0)
				_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.Down);
			else if (listBoxIndexDelta < 0)
				_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.Up);
		}

		/// <summary>
		/// Focuses the container of the focused item when it is on screen. Otherwise the control
		/// itself takes focus.
		/// </summary>
		public void FocusProgrammatically()
		{
			if (!_ItemsArea.ForwardFocusToItem())
				Focus();
		}

		public event EventHandler<LocateDraggedItemEventArgs> LocateDraggedItem;

		public event EventHandler<HyperListBoxDropEventArgs> HyperDrop;

		/// <summary>
		/// Hit-tests the drop point against the arranged row bounds. The item passed to handlers is
		/// null when the drop lands outside every row.
		/// </summary>
		protected override void OnDrop(DragEventArgs e)
		{
			base.OnDrop(e);
			if (HyperDrop != null)
			{
				var item = _ItemsArea.LocateItemFromPosition(e.GetPosition(_ItemsArea));
				HyperDrop?.Invoke(this, new HyperListBoxDropEventArgs(e, item));
			}
		}

		public enum MultiSelectionMode
		{
			None,
			AddRange,
			ReplaceRange,
			Toggle
		}

		#region Inner types
		/// <summary>
		/// One context per layout pass. Rows are added in pass order, the common width is read once
		/// all rows are in, and Complete is called last. InterRowSpacing is added after each row.
		/// </summary>
		protected interface ISharedLayoutContext
		{
			double InterRowSpacing { get; }
			double ComputeFinalRowWidthFromAllRows();
			void AddRow(object content);
			void Complete();
		}

		public interface IItemContentPresenter
		{
			void PrepareForMeasure();
			void InvalidateIfNeeded();
		}

		/// <summary>
		/// The virtualized viewport. It keeps the tracked first visible item, the last pass
		/// summary, the focused item and the multi-selection set, and turns scrolling and keyboard
		/// requests into new layout passes.
		/// </summary>
		public class ItemsArea : PortableSimpleControlWithChildren
		{
			HyperListBox _Box;
			/// <summary>
			/// Tracked reference to the top row, using KeepPosition tracking. Every forward pass
			/// starts from it, and clearing it makes the next pass start at the first item.
			/// </summary>
			ITrackedVirtualItemReference _FirstVisibleItem;

			/// <summary>
			/// Reverse walks upward from an item to find which item would end up on top.
			/// StepOnCroppedItem stops before a row that would not fit entirely.
			/// </summary>
			[Flags]
			public enum LayoutPassFlags
			{
				None,
				Reverse = 1,
				StepOnCroppedItem = 2,
			}

			/// <summary>
			/// Remembers the last values set on the outer control so newly created containers get
			/// them. Existing presented containers are updated at once.
			/// </summary>
			public class AutoPropagatedPropertiesImpl
			{
				private readonly ItemsArea _ItemsArea;
				public bool FrameOnlySelection { get; private set; }
				Thickness _ItemPadding, _ItemMargin;
				public AutoPropagatedPropertiesImpl(ItemsArea itemsArea)
				{
					_ItemsArea = itemsArea;
				}

				public void ApplyFrameOnlySelectionMode(bool value)
				{
					FrameOnlySelection = value;
					// Only currently presented containers exist to update, because containers that
					// leave the viewport are removed from Children.
					foreach (var item in _ItemsArea._LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
						item.FrameOnlySelection = value;
				}

				public void ApplyItemPadding(Thickness value)
				{
					_ItemPadding = value;
					foreach (var item in _ItemsArea._LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
						item.Padding = value;
				}

				public void ApplyItemMargin(Thickness value)
				{
					_ItemMargin = value;
					foreach (var item in _ItemsArea._LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
						item.Margin = value;
				}

				/// <summary>
				/// Called on each container created in a layout pass, before it is measured.
				/// </summary>
				public void SetPropertiesOnNewItem(HyperGridBoxItem container)
				{
					container.FrameOnlySelection = FrameOnlySelection;
					container.Padding = _ItemPadding;
					container.Margin = _ItemMargin;
				}
			}

			public readonly AutoPropagatedPropertiesImpl AutoPropagatedProperties;

			
			public ItemsArea(HyperListBox hyperGridBox)
			{
				_Box = hyperGridBox;
				// Rows are offset horizontally and the last row can overrun the height, so drawing
				// is clipped to the area.
				ClipToBounds = true;
				AutoPropagatedProperties = new AutoPropagatedPropertiesImpl(this);
			}

			/// <summary>
			/// A mutable struct kept in a field. Its methods must be called on the field itself,
			/// not on a copy.
			/// </summary>
			FocusedItemTracker _FocusedItem;
			/// <summary>
			/// Non-null only while a multi-selection is in effect. When it is null, the selection
			/// is just the focused item.
			/// </summary>
			ITrackedVirtualItemSet _AdvancedSelectionSet;
			/// <summary>
			/// Summary of the latest pass. Before the first pass it is the default value, with null
			/// PresentedItems.
			/// </summary>
			LayoutPassSummary _LastLayoutPass;
			ISharedLayoutContext _LastLayoutContext;
			private int _LayoutGeneration;
			/// <summary>
			/// These snapshots from the previous measure let MeasureOverride detect whether the
			/// focused item or the top row changed.
			/// </summary>
			object _LastKnownFocusedItem;
			ITrackedVirtualItemReference _LastKnownFirstVisibleItem;
			bool _CollectionChangedRecently;
			bool _AutoScrollEngaged;

			/// <summary>
			/// Returns true only while the mouse is outside the items area.
			/// </summary>
			bool ShouldAutoScrollIntoView()
			{
				return !IsMouseOver;
			}

			/// <summary>
			/// Brings a newly appeared bound item into view, runs the pass, and corrects an
			/// unnecessary offset from the start. After a collection change it may scroll to the
			/// end or to the focused item. Finally it records snapshots for the next measure.
			/// </summary>
			protected override Size MeasureOverride(Size constraint)
			{
				// A bound item that was missing when requested and is now present gets centered
				// once.
				if(_FocusedItem.DidFocusedItemJustAppear(out var focusedIterator))
				{
					SetViewportFromItem(focusedIterator, ViewportAlignment.ItemCentered, SetViewportFlags.None);
				}
				DoLayoutPass(constraint);
				// If everything fits without a bar but the pass did not start at the first item,
				// the view is scrolled past the start for no reason. Example: 10 items in room for
				// 20 rows starting at item 5 are laid out again from item 0.
				if(!_LastLayoutPass.ScrollBarModel.NeedsBar && _LastLayoutPass.WasAtStart == false)
				{
					ActionDisposable.DisposeAndClear(ref _FirstVisibleItem);
					DoLayoutPass(constraint);
				}

				// Auto-scroll keeps following the end after a collection change while the end is
				// not yet visible. The edge move also focuses the last item.
				if (_CollectionChangedRecently && _AutoScrollEngaged && !_LastLayoutPass.ReachedEnd)
					MoveSelectionToEdge(false);
				else if (_CollectionChangedRecently)
				{
					// After a collection change, the focused item is re-centered when it is valid
					// but no selected row was presented. Failing that, if the end is visible and a
					// bar is needed, the view snaps to the end.
					if (_LastKnownFocusedItem != _FocusedItem.Item || !ReferenceEquals(_LastKnownFirstVisibleItem, _FirstVisibleItem) || ShouldAutoScrollIntoView())
					{
						var iterator = (_FocusedItem.IsValid && !_LastLayoutPass.FoundSelectedItems) ? _FocusedItem.GetFocusedItemIterator() : null;
						if (iterator != null)
							SetViewportFromItem(iterator, ViewportAlignment.ItemCentered, SetViewportFlags.None);
						else if (_LastLayoutPass.ReachedEnd && _LastLayoutPass.ScrollBarModel.NeedsBar)
							MoveSelectionToEdge(false);
					}
				}

				// A different top row starts a new generation, which lets the scroll bar guards
				// hide a bar that is no longer needed.
				if(!ReferenceEquals(_LastKnownFirstVisibleItem, _FirstVisibleItem))
					_Box._UserActionGeneration++;
				_LastKnownFocusedItem = _FocusedItem.Item;
				_LastKnownFirstVisibleItem = _FirstVisibleItem;
				_CollectionChangedRecently = false;
				return _LastLayoutPass.FinalSize;
			}

			/// <summary>
			/// If the top-row tracker has lost its item or belongs to an earlier source, layout
			/// restarts at the source's first item. The multi-selection set, tied to the old state,
			/// is discarded.
			/// </summary>
			void DoLayoutPass(Size constraint, LayoutPassFlags flags = LayoutPassFlags.None)
			{
				var firstItem = _FirstVisibleItem?.GetCurrentReference();
				if(firstItem == null || !ReferenceEquals(firstItem.Collection, _Box._VirtualItemsSource))
				{
					firstItem = _Box._VirtualItemsSource?.WalkItems(null);
					ActionDisposable.DisposeAndClear(ref _AdvancedSelectionSet);
					SetFirstVisibleItem(firstItem);
				}


				
				DoLayoutPass(constraint,ref firstItem, flags);
			}

			/// <summary>
			/// Walks items from the iterator in the chosen direction. It reuses containers keyed by
			/// data item and creates the missing ones, measures each row, and stops once the height
			/// is filled. Leftover containers are removed and a new summary is stored. On return,
			/// iterator holds where the walk stopped.
			/// </summary>
			void DoLayoutPass(Size constraint, ref ITemporaryVirtualItemWalker iterator, LayoutPassFlags flags)
			{
				_LayoutGeneration++;
				// When the same data object appeared twice, the dictionary holds fewer entries
				// than the array. Example: [A, B, A] gives 2 entries against 3 rows. Removals must
				// then be computed from the full array, or the shadowed container would never be
				// removed.
				var oldPresentedItems = _LastLayoutPass.PresentedItemsByData ?? new Dictionary<object,HyperGridBoxItem>();
				HashSet<HyperGridBoxItem> needToUnpresent = null;
				if(oldPresentedItems.Count != (_LastLayoutPass.PresentedItems?.Length ?? 0))
					needToUnpresent = _LastLayoutPass.PresentedItems?.ToHashSet2() ?? new HashSet<HyperGridBoxItem>();

				List<HyperGridBoxItem> presentedItems = new List<HyperGridBoxItem>();
				double usedHeight = 0;
				
				var template = _Box.ItemTemplate;
				// Reverse passes walk upward. Their rows are collected bottom-first and are only
				// used to find a new top row.
				bool isTopToBottom = (flags & LayoutPassFlags.Reverse) == 0;
				var layoutContext = _Box.CreateSharedLayoutContext(_LayoutGeneration);
				
				double perRowSpacing = layoutContext?.InterRowSpacing ?? 0;
				
				// Captured before walking. It is null when the source has no items.
				var wasAtStart = iterator?.IsFirstItem;
				bool foundSelectedItems = false;
				var previousIterator = iterator;
				while ((iterator) != null)
				{
					var item = iterator.Item;
					// Null data items produce no container and take no height.
					if (item != null)
					{
						HyperGridBoxItem container;
						if (oldPresentedItems.TryGetValue(item, out container))
						{
							oldPresentedItems.Remove(item);
							needToUnpresent?.Remove(container);
							container.InvalidateIfNeeded();
						}
						else
						{
							container = new HyperGridBoxItem(_Box, template, item);
							AutoPropagatedProperties.SetPropertiesOnNewItem(container);
							Children.Add(container);
						}

						// PresentedIndex is the row's position in this pass and is used by
						// keyboard stepping over the rows.
						container.ActiveIterator = iterator;
						container.PresentedIndex = presentedItems.Count;
						presentedItems.Add(container);
						bool isFocused = item == _FocusedItem.Item;
						bool isSelected;
						// With a multi-selection set, membership decides. Otherwise only the
						// focused item shows as selected.
						if (_AdvancedSelectionSet != null)
							isSelected = _AdvancedSelectionSet.ContainsItem(iterator);
						else
							isSelected = isFocused;
						
						if(isSelected)
							foundSelectedItems = true;
						container.IsSelected = isSelected;
						container.MeasureForLayoutPass();
						var size = container.DesiredSize.Height;
						// Row heights are rounded up to whole pixels, so 17.3 becomes 18, keeping
						// the stacked rows on pixel boundaries.
						double rowHeight = Math.Ceiling(size);
						container.AssignedRowHeight = rowHeight;
						// A row is cropped when its bottom edge would pass the available height.
						// Cropped rows are shown but skipped by keyboard selection.
						container.IsCropped = usedHeight + rowHeight > constraint.Height;
						// Rewinds the iterator to the previous row so it ends on the last row that
						// fits entirely. If the very first row is cropped, the previous iterator
						// is that same row.
						if ((flags & LayoutPassFlags.StepOnCroppedItem) != 0 && container.IsCropped && presentedItems.Count > 0)
						{
							iterator = previousIterator;
							break;
						}
						layoutContext?.AddRow(container.Content);
						// Spacing is counted after each row. The row that crosses the limit is
						// kept as a partially visible last row.
						usedHeight += rowHeight + perRowSpacing;
						if (usedHeight >= constraint.Height)
							break;
					}

					previousIterator = iterator;
					iterator = iterator?.Advance(isTopToBottom);
				}

				// A stretched control with a finite width fills it. Otherwise the width starts at
				// zero and grows to the widest row.
				double finalWidth = constraint.Width;
				if (double.IsInfinity(finalWidth) || _Box.HorizontalAlignment != HorizontalAlignment.Stretch || _Box.ConserveWidth)
					finalWidth = 0;

				// A shared context imposes one common width, and every row is measured again at
				// that width and its own height.
				var finalRowWidth = layoutContext?.ComputeFinalRowWidthFromAllRows();
				if (finalRowWidth != null)
				{
					finalWidth = Math.Max(finalRowWidth.Value, finalWidth);
					foreach (var container in presentedItems)
						container.Measure(new Size(finalWidth, container.AssignedRowHeight));
				}
				else
					foreach (var container in presentedItems)
						finalWidth = Math.Max(finalWidth, Math.Ceiling(container.DesiredSize.Width));
				
				layoutContext?.Complete();
				var presentedArray = presentedItems.ToArray();
				// Before a container that holds keyboard focus is removed, focus moves to the
				// control so it is not lost along with the element.
				foreach (var deletedItem in (IEnumerable<HyperGridBoxItem>)needToUnpresent ?? oldPresentedItems.Values)
				{
					if (deletedItem.IsKeyboardFocusWithin)
						_Box.Focus();
					Children.Remove(deletedItem);
				}
				
				bool reverse = (flags & LayoutPassFlags.Reverse) != 0;
				// The source turns this summary into the scroll bar model, or a default model when
				// there is no source.
				var summary = new LayoutCompletedSummary(presentedItems.FirstOrDefault()?.ActiveIterator, presentedItems.LastOrDefault()?.ActiveIterator, presentedItems.Count, usedHeight, constraint.Height);
				var scrollBarModel = _Box._VirtualItemsSource?.OnLayoutCompleted(reverse, summary) ?? new VirtualListScrollBarModel();
				// Height is capped at the constraint. ReachedEnd is true only when the walk ran
				// out of items, not when it stopped because the height was filled.
				_LastLayoutPass = new LayoutPassSummary(summary, new Size(finalWidth, Math.Min(usedHeight,constraint.Height)), _Box._VirtualItemsSource, presentedArray, iterator == null,scrollBarModel, perRowSpacing, wasAtStart, foundSelectedItems);
				_LastLayoutContext = layoutContext;
				
				// Only forward passes update the outer control's scroll bars and may engage
				// auto-scroll. Reverse passes are positioning probes that are always followed by a
				// forward pass.
				if((flags & LayoutPassFlags.Reverse) == 0)
				{
					_Box.OnLayoutPassCompleted(_LastLayoutPass, false);
					if(_LastLayoutPass.ReachedEnd && _Box.AutoScrollToEnd)
						_AutoScrollEngaged = true;
				}
			}

			public double LastPassWidth => _LastLayoutPass.FinalSize.Width;
			/// <summary>
			/// Stacks rows from the top, shifting each left by the horizontal offset, all at the
			/// last pass width. Example: offset 40 with rows of 18 and 20 and spacing 2 gives
			/// (-40,0,w,18) and (-40,20,w,20).
			/// </summary>
			protected override Size ArrangeOverride(Size finalSize)
			{
				double y = 0;
				double xOfs = _Box.XOffset;
				foreach (var item in _LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
				{
					var rect = new Rect(-xOfs, y, LastPassWidth, Math.Ceiling(item.AssignedRowHeight));
					item.Arrange(rect);
					item.AssignedBounds = rect;
					y += rect.Height + _LastLayoutPass.ExtraRowSpacing;
				}

				_Box.OnItemsArranged(_LastLayoutPass, xOfs, _LastLayoutContext);
				return finalSize;
			}

			/// <summary>
			/// Item is the focused data object. The tracker follows that same item through
			/// collection changes, or resolves to nothing if the item is gone.
			/// </summary>
			struct FocusedItemTracker
			{
				public object Item { get; private set; }

				public bool IsValid => Item != null;

				ITrackedVirtualItemReference _Tracker;
				bool _IsFocusedItemMissing;

				public ITrackedVirtualItemReference Tracker => _Tracker;

				/// <summary>
				/// Disposes any previous tracker first. A null item clears the focus.
				/// </summary>
				public void SetItem(HyperGridBoxItem item)
				{
					ActionDisposable.DisposeAndClear(ref _Tracker);
					_IsFocusedItemMissing = false;
					Item = item?.Item;
					_Tracker = item?.ActiveIterator?.StartTracking(VirtualItemTrackingMode.SameItemOrNone, "FocusedItem");
				}

				/// <summary>
				/// Takes ownership of the tracker. isMissing marks a bound item that was not found
				/// yet, so the next measure can center it once it appears.
				/// </summary>
				public void AttachNewItemWithTracker(ITrackedVirtualItemReference newTrackerToOwn, object currentValue, bool isMissing)
				{
					ActionDisposable.DisposeAndClear(ref _Tracker);
					_Tracker = newTrackerToOwn;
					_IsFocusedItemMissing = isMissing;
					Item = currentValue;
				}

				/// <summary>
				/// A one-shot check. The missing flag is cleared on the first call that sees a
				/// tracker, whether or not the item now resolves.
				/// </summary>
				public bool DidFocusedItemJustAppear(out ITemporaryVirtualItemWalker iterator)
				{
					if(_Tracker != null && _IsFocusedItemMissing)
					{
						iterator = GetFocusedItemIterator();
						_IsFocusedItemMissing = false;
					}
					else
						iterator = null;
					return iterator != null;
				}

				public ITemporaryVirtualItemWalker GetFocusedItemIterator() => _Tracker?.GetCurrentReference();
			}


			/// <summary>
			/// Immutable snapshot of one pass. The dictionary gives a lookup from data item to
			/// container, and the collection and generation allow a staleness check.
			/// </summary>
			public struct LayoutPassSummary
			{
				private readonly IVirtualItemsSource _Collection;
				private readonly int _Generation;
				public readonly LayoutCompletedSummary InnerSummary;
				public readonly Size FinalSize;
				public readonly HyperGridBoxItem[] PresentedItems;
				public readonly Dictionary<object,HyperGridBoxItem> PresentedItemsByData;
				public readonly bool ReachedEnd;
				/// <summary>
				/// Left writable so that TryReuseExistingPresenters can refresh the scroll model
				/// without a new pass.
				/// </summary>
				public VirtualListScrollBarModel ScrollBarModel;
				public readonly double ExtraRowSpacing;
				public readonly bool? WasAtStart;
				public readonly bool FoundSelectedItems;

				public LayoutPassSummary(LayoutCompletedSummary innerSummary, Size finalSize, IVirtualItemsSource collection, HyperGridBoxItem[] presentedItems, bool reachedEnd, VirtualListScrollBarModel scrollBarModel, double extraRowSpacing, bool? wasAtStart, bool foundSelectedItems)
				{
					InnerSummary = innerSummary;
					FinalSize = finalSize;
					_Collection = collection;
					// A generation of -1 marks a pass made with no source.
					_Generation = collection?.Generation ?? -1;
					PresentedItems = presentedItems;
					PresentedItemsByData = presentedItems.ToOverridingDictionary(item => item.Item);
					ReachedEnd = reachedEnd;
					ScrollBarModel = scrollBarModel;
					ExtraRowSpacing = extraRowSpacing;
					WasAtStart = wasAtStart;
					FoundSelectedItems = foundSelectedItems;
				}

				/// <summary>
				/// The first row in pass order that is selectable and fully visible, or null.
				/// </summary>
				public HyperGridBoxItem FirstSelectableItem
				{
					get
					{
						foreach(var item in PresentedItems.EnsureNotNull())
							if(item.IsSelectable && !item.IsCropped)
								return item;
						return null;
					}
				}

				public HyperGridBoxItem LastSelectableItem
				{
					get
					{
						if (PresentedItems == null)
							return null;
						for (int i = PresentedItems.Length - 1; i >= 0; i--)
							if (PresentedItems[i].IsSelectable && !PresentedItems[i].IsCropped)
								return PresentedItems[i];
						return null;
					}
				}

				public HyperGridBoxItem TryGetPresenterForItem(object item)
				{
					if (item != null && PresentedItemsByData != null && PresentedItemsByData.TryGetValue(item, out var value))
						return value;
					return null;
				}

				/// <summary>
				/// The pass is current only for the same source instance at the same generation.
				/// Any change to the source forces ProvideLayout to run a new pass.
				/// </summary>
				internal bool IsValid(IVirtualItemsSource itemsSource) => PresentedItems != null && PresentedItemsByData != null && ReferenceEquals(_Collection, itemsSource) && _Generation == itemsSource?.Generation;
			}

			public enum FocusChangeOriginator
			{
				Other,
				Mouse,
				Binding
			}
			/// <summary>
			/// Applies a click, key or binding change according to the selection mode, then focuses
			/// the item. The finally block writes the focused item back to SelectedItem on every
			/// path, including early returns.
			/// </summary>
			public bool UpdateFocusAndSelectionForItem(HyperGridBoxItem item, FocusChangeOriginator originator = FocusChangeOriginator.Other)
			{
				try
				{
					// Non-selectable items are refused. A null item is allowed and clears the
					// selection in single mode.
					if (item?.IsSelectable == false)
						return false;

					var mode = _Box.CurrentMultiSelectionMode;
					if (originator == FocusChangeOriginator.Binding)
						mode = MultiSelectionMode.None;		//Do not change the multi-selection mode in radically in response to a binding change

					// Range and toggle modes need an anchor, and without a focused item they fall
					// back to single selection.
					if (mode != MultiSelectionMode.None && !_FocusedItem.IsValid)
						mode = MultiSelectionMode.None;
					// Single and replace-range modes clear the selected look of visible rows
					// first. Single mode drops the set, and replace-range shrinks it back to its
					// anchor.
					if (mode == MultiSelectionMode.None || mode == MultiSelectionMode.ReplaceRange)
					{
						foreach (var test in _LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
							test.IsSelected = false;
						if (mode == MultiSelectionMode.None)
							ActionDisposable.DisposeAndClear(ref _AdvancedSelectionSet);
						else
							_AdvancedSelectionSet?.ResetToStartOnly();
					}

					if (mode != MultiSelectionMode.None)
					{
						// A new set is built around the currently focused item, which becomes the
						// anchor.
						if(_AdvancedSelectionSet == null)
							_AdvancedSelectionSet = _FocusedItem.Tracker?.GetCurrentReference()?.CreateTrackingSet();
						if (_AdvancedSelectionSet == null)	//This may occur if _FocusedItem tracker has lost track of its item.
							mode = MultiSelectionMode.None;
					}

					// In single mode focus is cleared here, so an early return for a null item
					// leaves nothing focused.
					if (mode == MultiSelectionMode.None)
					{
						_FocusedItem.SetItem(null);
					}

					if (item == null)
					{
						_Box.RaiseSelectionChangedEvent();
						return false;
					}

					if (mode == MultiSelectionMode.Toggle)
					{
						// Flips the item's membership and mirrors the result on its row. The mouse
						// flag is passed through to the set.
						bool newState = _AdvancedSelectionSet?.ToggleItem(item.ActiveIterator, originator == FocusChangeOriginator.Mouse) ?? false;
						item.IsSelected = newState;
					}
					else if (mode == MultiSelectionMode.AddRange || mode == MultiSelectionMode.ReplaceRange)
					{
						if (_AdvancedSelectionSet != null)
						{
							// Adds the span from the anchor to the clicked item, filtered by the
							// selectability event. All visible rows are then refreshed, since the
							// span can cover several of them.
							_AdvancedSelectionSet.AddRange(item.ActiveIterator, _Box.ComputeIsItemSelectable, originator == FocusChangeOriginator.Mouse && mode == MultiSelectionMode.AddRange);
							foreach (var test in _LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
								test.IsSelected = _AdvancedSelectionSet.ContainsItem(test.ActiveIterator);
						}
					}
					else
					{
						item.IsSelected = true;
					}

					// The clicked item becomes the focused item, while the range anchor stays
					// inside the selection set.
					_FocusedItem.SetItem(item);

					// Keyboard focus moves only when the control already had it or the change came
					// from a mouse click, so binding-driven changes do not take focus.
					if (_Box.IsKeyboardFocusWithin || originator == FocusChangeOriginator.Mouse)
						item.Focus();

					_Box.RaiseSelectionChangedEvent();
					return true;
				}
				finally
				{
					_Box.PropagateSelectedItem(_FocusedItem.Item);
				}
			}

			/// <summary>
			/// Home aligns the first item to the top and End aligns the last item to the bottom,
			/// and in both cases that item is focused. It returns false when there is no source.
			/// </summary>
			private bool MoveSelectionToEdge(bool up)
			{
				bool done = false;
				if (up)
				{
					var start = _Box._VirtualItemsSource?.WalkItems(new VirtualItemPosition.FromEdge(VirtualItemEdge.Start));
					done = SetViewportFromItem(start, ViewportAlignment.ItemOnTop, SetViewportFlags.FocusItem);
				}
				else
				{
					var end = _Box._VirtualItemsSource?.WalkItems(new VirtualItemPosition.FromEdge(VirtualItemEdge.End));
					done = SetViewportFromItem(end, ViewportAlignment.ItemOnBottom, SetViewportFlags.FocusItem);
				}
				InvalidateMeasure();
				return done;
			}

			/// <summary>
			/// Finds the nearest selectable row in the given direction among fully visible rows. It
			/// returns null once it hits a cropped row or runs past the presented rows. Example:
			/// from index 3 going up, with row 2 not selectable and row 1 selectable, it returns
			/// row 1.
			/// </summary>
			HyperGridBoxItem StepPresentedItems(int initialIndex, bool up)
			{
				int step = up ? -1 : 1;
				int i = initialIndex + step;
				while (true)
				{
					var item = _LastLayoutPass.PresentedItems?.TryGet(i);
					if (item?.IsCropped ?? true)
						return null;

					if (item.IsSelectable)
					{
						return item;
					}
					i += step;
				}
			}
			/// <summary>
			/// Like StepPresentedItems, but it keeps going and returns the farthest selectable
			/// fully visible row, or null when there is none.
			/// </summary>
			HyperGridBoxItem StepPresentedItemsUntilEnd(int initialIndex, bool up)
			{
				int step = up ? -1 : 1;
				HyperGridBoxItem lastGoodItem = null;
				int i = initialIndex + step;
				while (true)
				{
					var item = _LastLayoutPass.PresentedItems?.TryGet(i);
					if (item?.IsCropped ?? true)
						return lastGoodItem;

					if (item.IsSelectable)
						lastGoodItem = item;
					i += step;
				}
			}

			public enum SelectionMoveType
			{
				Up,
				Down,
				PageUp,
				PageDown,
				Home,
				End
			}

			public bool MoveSelection(SelectionMoveType moveType)
			{
				// Keys can arrive before any measure, so a current pass is built on demand.
				ProvideLayout();
				if (moveType == SelectionMoveType.Home)
					return MoveSelectionToEdge(true);
				if (moveType == SelectionMoveType.End)
					return MoveSelectionToEdge(false);

				// With nothing focused, Up and PageUp pick the first visible selectable row, and
				// Down and PageDown pick the last.
				if (!_FocusedItem.IsValid)
				{
					if (moveType == SelectionMoveType.Up || moveType == SelectionMoveType.PageUp)
						return UpdateFocusAndSelectionForItem(_LastLayoutPass.FirstSelectableItem);
					else
						return UpdateFocusAndSelectionForItem(_LastLayoutPass.LastSelectableItem);
				}

				if (moveType == SelectionMoveType.Up || moveType == SelectionMoveType.Down)
				{
					bool forward = (moveType == SelectionMoveType.Down);
					var focusedPresenter = _LastLayoutPass.TryGetPresenterForItem(_FocusedItem.Item);
					if (focusedPresenter != null)
					{
						// Moves to a neighbour within the visible rows when one exists.
						var adjacent = StepPresentedItems(focusedPresenter.PresentedIndex, moveType == SelectionMoveType.Up);
						if (adjacent != null && !adjacent.IsCropped)
							return UpdateFocusAndSelectionForItem(adjacent);
						// Otherwise it searches the source past the viewport and scrolls so the
						// new item sits at the bottom when moving down or at the top when moving
						// up. If no selectable item lies beyond, it jumps to the edge.
						var newFocusedItem = focusedPresenter.ActiveIterator;
						AdvanceIteratorToNextSelectableItem(ref newFocusedItem, forward);
						if (newFocusedItem == null)
							return MoveSelectionToEdge(!forward);
						return SetViewportFromItem(newFocusedItem, forward ? ViewportAlignment.ItemOnBottom : ViewportAlignment.ItemOnTop, SetViewportFlags.FocusItem);
					}
					else
					{
						// The focused item is off screen, so stepping starts from its tracked
						// position and the result is centered.
						var focusedItem = _FocusedItem.Tracker?.GetCurrentReference();
						AdvanceIteratorToNextSelectableItem(ref focusedItem, forward);
						if (SetViewportFromItem(focusedItem, ViewportAlignment.ItemCentered, SetViewportFlags.FocusItem))
							return true;
						return MoveSelectionToEdge(moveType == SelectionMoveType.Up);
					}

				}
				else if (moveType == SelectionMoveType.PageUp || moveType == SelectionMoveType.PageDown)
				{
					var focusedPresenter = _LastLayoutPass.TryGetPresenterForItem(_FocusedItem.Item);
					if (focusedPresenter == null)
					{
						//If the selected item is not within the layout pass, we should
						//center the selection instead of leaving it where it was.
						var start = _FocusedItem.Tracker?.GetCurrentReference();
						if(SetViewportFromItem(start, ViewportAlignment.ItemCentered, SetViewportFlags.FocusItem))							  
							return true;
						return MoveSelectionToEdge(moveType == SelectionMoveType.PageUp);
					}
					// The first press jumps to the farthest selectable visible row in the
					// direction of travel.
					var goodItem = StepPresentedItemsUntilEnd(focusedPresenter.PresentedIndex, moveType == SelectionMoveType.PageUp);
					if (goodItem != null && goodItem != focusedPresenter)
						return UpdateFocusAndSelectionForItem(goodItem);

					// Already at the farthest row, the view turns a page. PageUp puts the current
					// top row at the bottom and selects the new first row, and PageDown puts the
					// current bottom row on top and selects the new last row.
					if (moveType == SelectionMoveType.PageUp)
					{
						if (SetViewportFromItem(_LastLayoutPass.PresentedItems?.FirstOrDefault()?.ActiveIterator, ViewportAlignment.ItemOnBottom, SetViewportFlags.None))
							return UpdateFocusAndSelectionForItem(_LastLayoutPass.FirstSelectableItem);
					}
					else
					{
						if (SetViewportFromItem(_LastLayoutPass.PresentedItems?.LastOrDefault()?.ActiveIterator, ViewportAlignment.ItemOnTop, SetViewportFlags.None))
							return UpdateFocusAndSelectionForItem(_LastLayoutPass.LastSelectableItem);
					}
				}
				return false;
			}

			/// <summary>
			/// Steps at least once, then skips non-selectable items. The iterator becomes null if
			/// none remains in that direction.
			/// </summary>
			void AdvanceIteratorToNextSelectableItem(ref ITemporaryVirtualItemWalker iterator, bool forward)
			{
				iterator = iterator?.Advance(forward);
				while (iterator != null)
				{
					if (_Box.ComputeIsItemSelectable(iterator.Item))
						break;
					iterator = iterator?.Advance(forward);
				}
			}

			[Flags]
			public enum SetViewportFlags
			{
				None,
				FocusItem=1,
				SuppressBottomCheck=2,
			}

			/// <summary>
			/// For bottom and centered alignment, a reverse probe over the full or half height
			/// leaves iter on the topmost fully fitting row, which becomes the new top. Example:
			/// height 200 with 20-pixel rows, centering item 50 probes 100 pixels up to item 46, so
			/// item 50 lands at 80 to 100.
			/// </summary>
			bool SetViewportFromItem(ITemporaryVirtualItemWalker iter, ViewportAlignment alignment, SetViewportFlags flags)
			{
				if (iter == null)
					return false;
				var focusItem = iter.Item;
				if (alignment == ViewportAlignment.ItemOnBottom)
					DoLayoutPass(Bounds.Size, ref iter, LayoutPassFlags.Reverse | LayoutPassFlags.StepOnCroppedItem);
				else if (alignment == ViewportAlignment.ItemCentered)
					DoLayoutPass(new Size(GetActualWidth(), GetActualHeight() / 2), ref iter, LayoutPassFlags.Reverse | LayoutPassFlags.StepOnCroppedItem);

				SetFirstVisibleItem(iter);

				DoLayoutPass(Bounds.Size);

				// If the end is reached while content fills under three quarters of the height,
				// the view is realigned with the last row at the bottom. SuppressBottomCheck stops
				// this from repeating in the nested call.
				if (_LastLayoutPass.ReachedEnd)
				{
					if (_LastLayoutPass.FinalSize.Height < GetActualHeight() * 3 / 4 && (flags & SetViewportFlags.SuppressBottomCheck) == 0)
						SetViewportFromItem(_LastLayoutPass.PresentedItems?.LastOrDefault()?.ActiveIterator, ViewportAlignment.ItemOnBottom, SetViewportFlags.SuppressBottomCheck);
				}
				InvalidateMeasure();
				// Focuses the requested item when it is presented and selectable. Otherwise it
				// falls back to the last or first selectable row, matching a bottom or top
				// alignment.
				if ((flags & SetViewportFlags.FocusItem) != 0)
				{
					var presenter = _LastLayoutPass.TryGetPresenterForItem(focusItem);
					if (presenter?.IsSelectable != true)
					{
						if (alignment == ViewportAlignment.ItemOnBottom)
							presenter = _LastLayoutPass.LastSelectableItem;
						else if(alignment == ViewportAlignment.ItemOnTop)
							presenter = _LastLayoutPass.FirstSelectableItem;
					}					
					return UpdateFocusAndSelectionForItem(presenter);
				}
				return true;
			}

			/// <summary>
			/// Builds a pass at the current bounds only when the last one is stale or the top row
			/// is untracked.
			/// </summary>
			Size ProvideLayout()
			{
				var bounds = Bounds;
				var constraint = bounds.Size;
				if (!_LastLayoutPass.IsValid(_Box._VirtualItemsSource) || _FirstVisibleItem == null)
					DoLayoutPass(constraint);
				return constraint;
			}

			public enum ViewportAlignment
			{
				ItemOnTop,
				ItemCentered,
				ItemOnBottom,
			}

			protected override void OnRender(DrawingContext drawingContext)
			{
				base.OnRender(drawingContext);
				// A transparent fill makes the empty space hit-testable, so wheel and clicks below
				// the last row still reach the area.
				drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, GetActualWidth(), GetActualHeight()));
			}

			protected override void OnMouseWheel(MouseWheelEventArgs e)
			{
				// Integer division turns a 120 wheel notch into a pan of -4 items. Deltas under 30
				// pan nothing.
				PanViewport(-e.Delta / 30);
				e.Handled = true;
				base.OnMouseWheel(e);
			}

			/// <summary>
			/// Moves the top row by up to |delta| items and stops at either edge. Scrolling down is
			/// refused once the end is already visible. A fractional delta rounds up, so 2.5 gives
			/// 3 steps.
			/// </summary>
			public void PanViewport(double delta)
			{
				ProvideLayout();
				if (delta > 0 && _LastLayoutPass.ReachedEnd)
					return;
				var firstItem = _FirstVisibleItem?.GetCurrentReference();
				if (firstItem == null || delta == 0)
					return;
				for (int i = 0; i < Math.Abs(delta); i++)
				{
					var next = firstItem.Advance(delta > 0);
					if (next == null)
						break;
					firstItem = next;
				}

				// Any manual panning switches off following the end.
				_AutoScrollEngaged = false;
				SetFirstVisibleItem(firstItem);
				InvalidateMeasure();
			}

			/// <summary>
			/// A binding-driven selection. A tracker follows the requested item, and when it is not
			/// yet in the collection it is marked missing so a later measure can center it. A
			/// presented item is selected directly. Otherwise the view centers on it before
			/// selecting.
			/// </summary>
			public void SetSelectedItemFromBinding(VirtualItemsSourceEventArgs.ItemSelectionRequested args)
			{
				var tracker = args.CreateItemTracker();
				var newIterator = tracker?.GetCurrentReference();
				_FocusedItem.AttachNewItemWithTracker(tracker, args.Item, newIterator == null);
				if (newIterator != null)
				{
					var presenter = _LastLayoutPass.TryGetPresenterForItem(args.Item);
					if (presenter != null)
					{
						UpdateFocusAndSelectionForItem(presenter, FocusChangeOriginator.Binding);
						return;
					}
				}
				// Does nothing when the iterator is null, because SetViewportFromItem then returns
				// false.
				if (SetViewportFromItem(newIterator, ViewportAlignment.ItemCentered, SetViewportFlags.None))
				{
					var centeredPresenter = _LastLayoutPass.TryGetPresenterForItem(newIterator.Item);
					if (centeredPresenter != null)
						UpdateFocusAndSelectionForItem(centeredPresenter, FocusChangeOriginator.Binding);
				}
			}

			void SetFirstVisibleItem(ITemporaryVirtualItemWalker iter)
			{
				ActionDisposable.DisposeAndClear(ref _FirstVisibleItem);
				// KeepPosition tracking holds the viewport at its place when items around it
				// change.
				_FirstVisibleItem = iter?.StartTracking(VirtualItemTrackingMode.KeepPosition, "FirstVisibleItem");
			}

			/// <summary>
			/// The source maps the scroll value to an item position, and that item becomes the new
			/// top row.
			/// </summary>
			public void NavigateBasedOnScrollBarEvent(AdvancedScrollBarScrolledEventArgs e)
			{
				_AutoScrollEngaged = false;
				SetFirstVisibleItem(_Box._VirtualItemsSource?.WalkItems(new VirtualItemPosition.FromScrollBar(e.NewValue)));
				InvalidateMeasure();
			}

			/// <summary>
			/// Small arrows pan one item, page areas pan by the number of presented rows, and wheel
			/// actions pan by delta/40. Other actions stay unhandled and fall back to default
			/// scroll behaviour.
			/// </summary>
			internal void FilterSpecialScrollBarEvent(ScrollBarActionEventArgs e)
			{
				if (e.Kind == ScrollBarActions.SmallMinus)
					PanViewport(-1);
				else if (e.Kind == ScrollBarActions.SmallPlus)
					PanViewport(1);
				else if (e.Kind == ScrollBarActions.ViewportMinus)
					PanViewport(-(_LastLayoutPass.PresentedItems?.Length ?? 0));
				else if (e.Kind == ScrollBarActions.ViewportPlus)
					PanViewport(_LastLayoutPass.PresentedItems?.Length ?? 0);
				else if (e.Kind == ScrollBarActions.WheelMinus)
					PanViewport(-e.Delta/40);
				else if(e.Kind == ScrollBarActions.WheelPlus)
					PanViewport(e.Delta/40);
				else
					return;
				e.Handled = true;
			}

			/// <summary>
			/// Keeps the current rows when they still map, in order, to the items that follow the
			/// top row, and only rebinds their iterators. It refuses when the end had been visible
			/// or auto-scroll is on while more items now follow. On success it refreshes the scroll
			/// model and notifies the control as a scroll-bar-only update.
			/// </summary>
			public bool TryReuseExistingPresenters()
			{
				if(_LastLayoutPass.PresentedItems == null)
					return false;
				var iter = _FirstVisibleItem?.GetCurrentReference();
				if (iter == null || !ReferenceEquals(iter.Collection, _Box._VirtualItemsSource))
					return false;

				var focusedItem = _Box.SelectedItem;
				
				foreach (var presenter in _LastLayoutPass.PresentedItems)
				{
					if(presenter?.Item != iter?.Item || presenter == null || iter == null)
						return false;
					presenter.ActiveIterator = iter;
					presenter.InvalidateIfNeeded();
					iter = iter.Advance(true);
				}

				if(_LastLayoutPass.ReachedEnd && iter != null)
					return false;

				if (_AutoScrollEngaged && iter != null)
					return false;

				var scrollBarModel = _Box._VirtualItemsSource?.OnLayoutCompleted(false, _LastLayoutPass.InnerSummary) ?? default;
				_LastLayoutPass.ScrollBarModel = scrollBarModel;
				_Box.OnLayoutPassCompleted(_LastLayoutPass, true);
				return true;
			}

			/// <summary>
			/// Marks the change for the next measure and starts a new generation, letting scroll
			/// bars re-evaluate.
			/// </summary>
			internal void OnCollectionChanged()
			{
				_CollectionChangedRecently = true;
				_Box._UserActionGeneration++;
				InvalidateMeasure();
				InvalidateArrange();
			}

			/// <summary>
			/// Returns false when nothing is focused or the focused item is not on screen, and the
			/// caller then focuses the control instead.
			/// </summary>
			internal bool ForwardFocusToItem()
			{
				var item = _FocusedItem.Item;
				if (item != null)
				{
					var presenter = _LastLayoutPass.PresentedItems?.FirstOrDefault(p => p.Item == item);
					if (presenter != null)
					{
						presenter.Focus();
						return true;
					}
				}

				return false;
			}

			/// <summary>
			/// Never returns null. It gives the set's items, the single focused item, or an empty
			/// array.
			/// </summary>
			public object[] AllSelectedItems
			{
				get
				{
					if (_AdvancedSelectionSet != null)
						return _AdvancedSelectionSet.AllItems;
					var single = _FocusedItem.Item;
					if (single != null)
						return new object[] { single };
					return new object[0];
				}
			}

			/// <summary>
			/// The position is in items-area coordinates, and AssignedBounds already include the
			/// horizontal offset.
			/// </summary>
			public HyperGridBoxItem LocateItemFromPosition(Point position)
			{
				foreach(var item in _LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
					if (item.AssignedBounds.Contains(position))
						return item;
				return null;
			}
		}
		#endregion

		/// <summary>
		/// Once a bar is shown during a generation, it stays shown until the generation changes.
		/// Showing a bar shrinks the space, which can flip whether the bar is needed and cause
		/// endless toggling. Example: in generation 5 a need records 5, a later non-need in
		/// generation 5 still returns true, and a non-need in generation 6 returns false.
		/// </summary>
		private struct ScrollBarDeadlockBreaker
		{
			int _LastGenerationWhenBarWasShown;
			public bool ShouldShowBar(bool needsHorizontalBar, int userActionGeneration)
			{
				if(needsHorizontalBar)
				{
					_LastGenerationWhenBarWasShown = userActionGeneration;
					return true;
				}
				return _LastGenerationWhenBarWasShown == userActionGeneration;
			}
		}

		public class LayoutPassCompletedEventArgs : EventArgs
		{
			public readonly object[] PresentedItems;

			public LayoutPassCompletedEventArgs(object[] presentedItems)
			{
				PresentedItems = presentedItems;
			}
		}

		public class IsItemSelectableEventArgs : EventArgs
		{
			public IsItemSelectableEventArgs(object item)
			{
				Item = item;
			}

			/// <summary>
			/// Starts as true, so handlers only need to set false to exclude an item.
			/// </summary>
			public bool IsSelectable { get; set; } = true;
			public readonly object Item;
		}

		public class PreviewItemKeyDownArgs : EventArgs
		{
			/// <summary>
			/// Set by a handler to mark the original key event as handled.
			/// </summary>
			public bool IsHandled { get; set; }
			public readonly HyperGridBoxItem Item;
			public readonly KeyShortcut Shortcut;
			public PreviewItemKeyDownArgs(HyperGridBoxItem item, KeyShortcut shortcut)
			{
				Item = item;
				Shortcut = shortcut;
			}
		}

		public class ItemTextInputArgs : EventArgs
		{
			public readonly HyperGridBoxItem Item;
			public readonly string Text;
			public ItemTextInputArgs(HyperGridBoxItem item, string text)
			{
				Item = item;
				Text = text;
			}
		}

		/// <summary>
		/// The pair of bar decisions made by one forward layout pass.
		/// </summary>
		struct RequestedScrollBars
		{
			public bool Horizontal;
			public bool Vertical;
		}
	}
}
