/*
 * Attached properties for a ListView. HasAutoSizedColumns creates or disposes a per-ListView
 * resizer, which shares GridView column widths out by each column's AutoSizedColumnWeight. It
 * recomputes on load, resize, visibility and items-presenter size changes. A column whose
 * properties change is excluded from the next share-out, and a timer re-applies all weights once
 * the left mouse button is up. GridViewHeaderPadding sets the margin of the header row presenter,
 * waiting for Loaded if needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.GUI.Portable.Tools;
using System.Collections.Specialized;

namespace Dravidor.GUI.Portable.AttachedProperties
{
	public class ListViewColumnResizer
	{
		// Using a DependencyProperty as the backing store for HasAutoSizedColumns.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty HasAutoSizedColumnsProperty =
			DependencyProperty.RegisterAttached("HasAutoSizedColumns", typeof(bool), typeof(ListViewColumnResizer), new PropertyMetadata(false, OnAutoSizedColumnsChanged));


		public static readonly DependencyProperty GridViewHeaderPaddingProperty =
			DependencyProperty.RegisterAttached("GridViewHeaderPadding", typeof(Thickness?), typeof(ListViewColumnResizer), new PropertyMetadata(null, DoRemoveHeaderPadding));

		/// <summary>
		/// Private slot that holds the resizer for one ListView, so its lifetime follows the
		/// HasAutoSizedColumns value.
		/// </summary>
		private static readonly DependencyProperty AutoSizeContextProperty = DependencyProperty.RegisterAttached("AutoColumnSizeContext", typeof(object), typeof(ListViewColumnResizer));

		/// <summary>
		/// Set on a GridViewColumn. The NaN default marks a column with a fixed width: its
		/// ActualWidth is subtracted from the space and it gets no share.
		/// </summary>
		public static readonly DependencyProperty AutoSizedColumnWeightProperty =
			DependencyProperty.RegisterAttached("AutoSizedColumnWeight", typeof(double), typeof(ListViewColumnResizer), new PropertyMetadata(double.NaN));

		public static double GetAutoSizedColumnWeight(DependencyObject obj)
		{
			return (double)obj.GetValue(AutoSizedColumnWeightProperty);
		}

		public static void SetAutoSizedColumnWeight(DependencyObject obj, double value)
		{
			obj.SetValue(AutoSizedColumnWeightProperty, value);
		}
		public static bool GetHasAutoSizedColumns(DependencyObject obj)
		{
			return (bool)obj.GetValue(HasAutoSizedColumnsProperty);
		}

		public static void SetHasAutoSizedColumns(DependencyObject obj, bool value)
		{
			obj.SetValue(HasAutoSizedColumnsProperty, value);
		}

		public static Thickness? GetGridViewHeaderPadding(DependencyObject obj)
		{
			return (Thickness?)obj.GetValue(GridViewHeaderPaddingProperty);
		}

		public static void SetGridViewHeaderPadding(DependencyObject obj, Thickness? value)
		{
			obj.SetValue(GridViewHeaderPaddingProperty, value);
		}

		/// <summary>
		/// Only a ListView with a bool value is handled. True with a resizer already present does
		/// nothing, so repeated sets never stack handlers. False disposes the resizer before
		/// clearing it, so its event handlers are removed.
		/// </summary>
		private static void OnAutoSizedColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is ListView lv && e.NewValue is Boolean enabled)
			{
				var context = lv.GetValue(AutoSizeContextProperty) as ListViewColumnAutoResizer;
				if (context != null)
				{
					if (!enabled)
					{
						context.Dispose();
						lv.ClearValue(AutoSizeContextProperty);
					}
				}
				else
				{
					if (enabled)
						lv.SetValue(AutoSizeContextProperty, new ListViewColumnAutoResizer(lv));
				}
			}
		}

		public class ListViewColumnAutoResizer : IDisposable
		{
			private ListView _ListView;

			private PortableTimer _ResizeTimer;

			/// <summary>
			/// Set on the first lookup whether or not the presenter is found, so the template is
			/// searched only once per resizer.
			/// </summary>
			private bool _PresenterQueried;

			private ItemsPresenter _Presenter;
			private ScrollViewer _ScrollViewer;

			/// <summary>
			/// Columns changed since the last full layout. They keep their current width instead of
			/// being resized. The set is emptied on a ListView resize and when the timer applies
			/// widths.
			/// </summary>
			private HashSet<GridViewColumn> _ColumnsToIgnore = new HashSet<GridViewColumn>();

			public ListViewColumnAutoResizer(ListView lv)
			{
				_ListView = lv;
				_ListView.Loaded += _ListView_Loaded;
				_ListView.SizeChanged += _ListView_SizeChanged;
				_ListView.IsVisibleChanged += _ListView_IsVisibleChanged;
				// Enabled by Column_PropertyChanged and disabled only by a tick that finds the
				// mouse released.
				_ResizeTimer = new PortableTimer(100, ApplyColumnWidth, false);
				// Has no effect until the ListView is loaded and visible, so Loaded does the real
				// first layout.
				UpdateListViewLayout();
			}

			private void ApplyColumnWidth(object sender, EventArgs e)
			{
				// While the left button is held, as when dragging a header splitter, the tick does
				// nothing and the timer keeps running, so the share-out waits until release.
				if (Mouse.LeftButton == MouseButtonState.Released)
				{
					_ColumnsToIgnore.Clear();
					UpdateListViewLayout();
					_ResizeTimer.IsEnabled = false;
				}
			}

			void AttachToColumn(GridViewColumn col)
			{
				if (col is INotifyPropertyChanged inc)
				{
					// Removing before adding keeps at most one handler per column when Loaded or
					// Add runs more than once.
					inc.PropertyChanged -= Column_PropertyChanged;
					inc.PropertyChanged += Column_PropertyChanged;
				}
			}

			void Column_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (sender is GridViewColumn col)
				{
					_ColumnsToIgnore.Add(col);
					_ResizeTimer.IsEnabled = true;
				}
			}

			void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
				{
					if (e.NewItems != null)
						foreach (GridViewColumn col in e.NewItems.OfType<GridViewColumn>())
							AttachToColumn(col);
				}
			}

			void _ListView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				UpdateListViewLayout();
			}

			/// <summary>
			/// A ListView resize empties the ignore set, so even columns the user has just changed
			/// are resized by weight again.
			/// </summary>
			private void _ListView_SizeChanged(object sender, SizeChangedEventArgs e)
			{
				_ColumnsToIgnore.Clear();
				UpdateListViewLayout();
			}

			private void _Presenter_SizeChanged(object sender, SizeChangedEventArgs e)
			{
				UpdateListViewLayout();
			}

			private void _ListView_Loaded(object sender, RoutedEventArgs e)
			{
				UpdateListViewLayout();
				if (_ListView.View is GridView view)
				{
					// Runs on every Loaded. Unsubscribing first prevents duplicate collection
					// handlers.
					view.Columns.CollectionChanged -= Columns_CollectionChanged;
					view.Columns.CollectionChanged += Columns_CollectionChanged;
					foreach (var col in view.Columns)
						AttachToColumn(col);
				}
			}

			public void Dispose()
			{
				_ListView.Loaded -= _ListView_Loaded;
				_ListView.SizeChanged -= _ListView_SizeChanged;
				_ListView.IsVisibleChanged -= _ListView_IsVisibleChanged;
				_ResizeTimer.IsEnabled = false;
				// Presenter and scroll viewer handlers exist only if the template lookup found
				// them.
				if (_Presenter != null)
					_Presenter.SizeChanged -= _Presenter_SizeChanged;
				if (_ScrollViewer != null)
					_ScrollViewer.ScrollChanged -= _ScrollViewer_ScrollChanged;
				if (_ListView.View is GridView view)
				{
					view.Columns.CollectionChanged -= Columns_CollectionChanged;
					foreach (var col in view.Columns)
						if (col is INotifyPropertyChanged inc)
							inc.PropertyChanged -= Column_PropertyChanged;
				}
			}

			private void _ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
			{
				try
				{
					// Any horizontal scroll is snapped back to offset 0, since the columns are
					// sized to fit the visible width.
					if (e.HorizontalChange != 0d && _ScrollViewer != null && _ScrollViewer.HorizontalOffset != 0d)
						_ScrollViewer.ScrollToHorizontalOffset(0);
				}
				catch
				{
				}
			}

			private void UpdateListViewLayout()
			{
				// Skipped while unloaded or hidden. Loaded and IsVisibleChanged call it again
				// later.
				if (!_ListView.IsLoaded || !_ListView.IsVisible)
					return;
				try
				{
					if (!(_ListView.View is GridView lv))
						return;
					// For example, ActualWidth 500 with a 17-wide scrollbar gives 500 - 12 - 17 =
					// 471.
					double totalWidth = _ListView.ActualWidth - 12 - System.Windows.SystemParameters.VerticalScrollBarWidth;
					try
					{
						if (!_PresenterQueried)
						{
							_PresenterQueried = true;
							_Presenter = _ListView.Template.FindName("PART_ItemsPresenter", _ListView) as ItemsPresenter;
							if (_Presenter != null)
							{
								_Presenter.SizeChanged += _Presenter_SizeChanged;
								_ScrollViewer = _Presenter.FindVisualParent<ScrollViewer>();
								if (_ScrollViewer != null)
									_ScrollViewer.ScrollChanged += _ScrollViewer_ScrollChanged;
							}
						}

						if (_Presenter != null)
						{
							// The presenter's width caps the space. The horizontal scrollbar is
							// hidden because the columns are meant to fit.
							totalWidth = Math.Min(totalWidth, _Presenter.ActualWidth);
							ScrollViewer.SetHorizontalScrollBarVisibility(_ListView, ScrollBarVisibility.Hidden);
							_ScrollViewer?.ScrollToHorizontalOffset(0);
						}
					}
					catch
					{

					}

					Dictionary<GridViewColumn, double> weights = new Dictionary<GridViewColumn, double>();
					double totalAutosizedWeight = 0;

					foreach (var col in lv.Columns)
					{
						var w = GetAutoSizedColumnWeight(col);
						// Example: columns with NaN width 71, weight 1 and weight 3 leave 471 - 71
						// = 400 to share, with total weight 4.
						if (double.IsNaN(w) || _ColumnsToIgnore.Contains(col))
							totalWidth -= col.ActualWidth;
						else
						{
							totalAutosizedWeight += w;
							weights[col] = w;
						}
					}
					// Continuing: widths floor(400*1/4) = 100 and floor(400*3/4) = 300. Flooring
					// keeps the sum at or below the space. With no space left or no weighted
					// columns, no width is touched.
					if (totalWidth > 0 && totalAutosizedWeight > 0)
					{
						foreach (var w in weights)
						{
							w.Key.Width = Math.Floor(totalWidth * w.Value / totalAutosizedWeight);
						}
					}
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// Applies at once if loaded. Otherwise it waits for the Loaded event.
		/// </summary>
		private static void DoRemoveHeaderPadding(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is ListView lv)
			{
				if (lv.IsLoaded)
					DoPropagateHeaderPadding(lv);
				else
					lv.Loaded += (s2, e2) => DoPropagateHeaderPadding(lv);
			}
		}

		private static void DoPropagateHeaderPadding(ListView lv)
		{
			// Only a non-null Thickness is applied, to the GridViewHeaderRowPresenter that
			// FindChild returns. If none exists, nothing is changed.
			if (GetGridViewHeaderPadding(lv) is Thickness th)
			{
				var rowPresenter = lv.FindChild<GridViewHeaderRowPresenter>();
				if (rowPresenter != null)
					rowPresenter.Margin = th;
			}
		}
	}
}
