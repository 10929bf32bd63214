/*
 * Attached properties that size GridView columns in a WPF ListView. Setting HasAutoSizedColumns to
 * true creates a ListViewColumnAutoResizer, kept in a private attached property. The resizer
 * shares the width not used by fixed columns among columns that carry an AutoSizedColumnWeight, in
 * proportion to their weights. It recomputes on load, resize, visibility change and
 * items-presenter resize. A column whose properties change, such as one being dragged, is treated
 * as fixed until a timer sees the left mouse button released. GridViewHeaderPadding separately
 * sets the margin of the header row presenter, waiting for Loaded if needed.
 */
using Dravidor.GUI.WPF.AttachedProperties;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	public class ListViewColumnResizer
	{
		#region AutoSizedColumnWeight

		public static double GetAutoSizedColumnWeight(DependencyObject obj)
		{
			return (double)obj.GetValue(AutoSizedColumnWeightProperty);
		}

		public static void SetAutoSizedColumnWeight(DependencyObject obj, double value)
		{
			obj.SetValue(AutoSizedColumnWeightProperty, value);
		}

		/// <summary>
		/// NaN default marks a column as not auto-sized; its current actual width is subtracted
		/// from the space to share.
		/// </summary>
		public static readonly DependencyProperty AutoSizedColumnWeightProperty =
			DependencyProperty.RegisterAttached("AutoSizedColumnWeight", typeof(double), typeof(ListViewColumnResizer), new PropertyMetadata(double.NaN));
		#endregion

		#region HasAutoSizedColumns

		public static bool GetHasAutoSizedColumns(DependencyObject obj)
		{
			return (bool)obj.GetValue(HasAutoSizedColumnsProperty);
		}

		public static void SetHasAutoSizedColumns(DependencyObject obj, bool value)
		{
			obj.SetValue(HasAutoSizedColumnsProperty, value);
		}

		public static readonly DependencyProperty HasAutoSizedColumnsProperty =
			DependencyProperty.RegisterAttached("HasAutoSizedColumns", typeof(bool), typeof(ListViewColumnResizer), new PropertyMetadata(false, OnAutoSizedColumnsChanged));
		/// <summary>
		/// Holds the resizer instance for each ListView so it can be found and disposed when the
		/// flag is turned off.
		/// </summary>
		static readonly DependencyProperty AutoSizeContextProperty = DependencyProperty.RegisterAttached("AutoColumnSizeContext", typeof(object), typeof(ListViewColumnResizer), new PropertyMetadata(null));


		/// <summary>
		/// Turning the property off disposes and removes the resizer, so turning it on again later
		/// creates a new one.
		/// </summary>
		static void OnAutoSizedColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is ListView lv)
			{
				if (e.NewValue is bool val)
				{
					// True with an existing resizer keeps it; false without one does nothing.
					if (lv.GetValue(AutoSizeContextProperty) is ListViewColumnAutoResizer previous)
					{
						if (!val)
						{
							previous.Dispose();
							lv.ClearValue(AutoSizeContextProperty);
						}
					}
					else if (val)
						lv.SetValue(AutoSizeContextProperty, new ListViewColumnAutoResizer(lv));
				}
			}
		}
		
		public class ListViewColumnAutoResizer : IDisposable
		{
			/// <summary>
			/// Columns changed since the last full resize; they are treated as fixed width so an
			/// in-progress drag is not overridden.
			/// </summary>
			System.Collections.Generic.HashSet<GridViewColumn> _ColumnsToIgnore = new System.Collections.Generic.HashSet<GridViewColumn>();

			ListView _ListView;
			DispatcherTimer _ResizeTimer;
			/// <summary>
			/// Ensures the template lookup happens only once, even if no presenter is found.
			/// </summary>
			bool _PresenterQueried;
			ItemsPresenter _Presenter;
			ScrollViewer _ScrollViewer;
			public ListViewColumnAutoResizer(ListView lv)
			{
				_ListView = lv;
				_ListView.Loaded += _ListView_Loaded;
				_ListView.SizeChanged += _ListView_SizeChanged;
				_ListView.IsVisibleChanged += _ListView_IsVisibleChanged;
				// A 100 ms timer at ContextIdle priority, created disabled and enabled by column
				// property changes.
				_ResizeTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.ContextIdle, ApplyColumnWidth, lv.Dispatcher) { IsEnabled = false };

				// Returns immediately unless the list is already loaded and visible; otherwise the
				// Loaded handler does the first layout.
				UpdateListViewLayout();
			}

			void ApplyColumnWidth(object sender, EventArgs e)
			{
				// While the left button is still pressed the timer stays enabled and retries on
				// the next tick; after release the ignored set is cleared and all weighted columns
				// refit.
				if(Mouse.LeftButton == MouseButtonState.Released)
				{
					_ColumnsToIgnore.Clear();
					UpdateListViewLayout();
					_ResizeTimer.IsEnabled = false;
				}
			}

			private void AttachToColumn(GridViewColumn col)
			{
				if (col is INotifyPropertyChanged inpc)
				{
					// Removing before adding prevents a double subscription when Loaded fires more
					// than once.
					inpc.PropertyChanged -= Column_PropertyChanged;
					inpc.PropertyChanged += Column_PropertyChanged;
				}
			}

			void Column_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if(sender is GridViewColumn col)
				{
					_ColumnsToIgnore.Add(col);
					_ResizeTimer.IsEnabled = true;
				}
			}

			void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				// Only columns arriving via Add or Replace get hooked here.
				if(e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
				{
					if(e.NewItems != null)
						foreach (var col in e.NewItems.OfType<GridViewColumn>())
							AttachToColumn(col);
				}
			}

			void _ListView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				UpdateListViewLayout();
			}

			void _ListView_SizeChanged(object sender, SizeChangedEventArgs e)
			{
				// Resizing the whole list releases every column back to weighted sizing.
				_ColumnsToIgnore.Clear();
				UpdateListViewLayout();
			}

			void _Presenter_SizeChanged(object sender, SizeChangedEventArgs e)
			{
				UpdateListViewLayout();
			}

			void _ListView_Loaded(object sender, RoutedEventArgs e)
			{
				UpdateListViewLayout();
				if (_ListView.View is GridView gv)
				{
					gv.Columns.CollectionChanged -= Columns_CollectionChanged;
					gv.Columns.CollectionChanged += Columns_CollectionChanged;
					foreach (var col in gv.Columns)
						AttachToColumn(col);
				}
			}

			/// <summary>
			/// Detaches the column, presenter, scroll viewer and timer handlers and stops the timer.
			/// </summary>
			public void Dispose()
			{
				_ListView.Loaded -= _ListView_Loaded;
				_ListView.SizeChanged -= _ListView_SizeChanged;
				_ListView.IsVisibleChanged -= _ListView_IsVisibleChanged;
				_ResizeTimer.Stop();
				_ResizeTimer.Tick -= ApplyColumnWidth;
				if (_Presenter != null)
					_Presenter.SizeChanged -= _Presenter_SizeChanged;
				if (_ScrollViewer != null)
					_ScrollViewer.ScrollChanged -= _ScrollViewer_ScrollChanged;
				if (_ListView.View is GridView gv)
				{
					gv.Columns.CollectionChanged -= Columns_CollectionChanged;
					foreach (var col in gv.Columns)
						if (col is INotifyPropertyChanged inpc)
							inpc.PropertyChanged -= Column_PropertyChanged;
				}
			}

			void _ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
			{
				try
				{
					// Keeps the horizontal offset at 0, matching the hidden horizontal scroll bar
					// while columns are sized to fit.
					if (e.HorizontalChange != 0 && _ScrollViewer.HorizontalOffset != 0)
						_ScrollViewer.ScrollToHorizontalOffset(0);
				}
				catch
				{
				}
			}

			void UpdateListViewLayout()
			{
				if (!_ListView.IsLoaded || !_ListView.IsVisible)
					return;

				try
				{
					if (!(_ListView.View is GridView gridView))
						return;
					// Fallback width: actual width less a fixed 12 and the system vertical scroll
					// bar width; the presenter's width replaces it when a presenter is found.
					var fullWidth = _ListView.ActualWidth - 12 - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;
					try
					{
						if (!_PresenterQueried)
						{
							_PresenterQueried = true;
							_Presenter = _ListView.Template.FindName("PART_ItemsPresenter", _ListView) as ItemsPresenter;
							if (_Presenter != null)
							{
								_Presenter.SizeChanged += _Presenter_SizeChanged;
								_ScrollViewer = WPFTools.FindVisualParent<ScrollViewer>(_Presenter);
								if (_ScrollViewer != null)
									_ScrollViewer.ScrollChanged += _ScrollViewer_ScrollChanged;
							}
						}

						if (_Presenter != null)
						{
							fullWidth = _Presenter.ActualWidth;
							ScrollViewer.SetHorizontalScrollBarVisibility(_ListView, ScrollBarVisibility.Hidden);
							_ScrollViewer?.ScrollToHorizontalOffset(0);
						}
					}
					catch
					{
					}
					var autoSizedColumns = new System.Collections.Generic.Dictionary<GridViewColumn, double>();
					double scaleFactor = 0;
					foreach (GridViewColumn col in gridView.Columns)
					{
						double? weight = GetAutoSizedColumnWeight(col);
						// Columns without a weight, or currently ignored, consume their actual
						// width from the space to share.
						if (double.IsNaN(weight.Value) || _ColumnsToIgnore.Contains(col))
							fullWidth -= col.ActualWidth;
						else
						{
							scaleFactor += weight.Value;
							autoSizedColumns[col] = weight.Value;
						}
					}

					// Example: 600 left over with weights 1 and 2 gives a scale of 3 and widths
					// 200 and 400; flooring keeps the total within fullWidth. If nothing is left
					// or no weights exist, widths are untouched.
					if (fullWidth > 0 && scaleFactor > 0)
						foreach (var columnAndWeight in autoSizedColumns)
							columnAndWeight.Key.Width = Math.Floor(fullWidth * columnAndWeight.Value / scaleFactor);
				}
				catch (Exception)
				{
				}
			}
		}

		public static Thickness? GetGridViewHeaderPadding(DependencyObject obj)
		{
			return (Thickness?)obj.GetValue(GridViewHeaderPaddingProperty);
		}

		public static void SetGridViewHeaderPadding(DependencyObject obj, Thickness? value)
		{
			obj.SetValue(GridViewHeaderPaddingProperty, value);
		}

		public static readonly DependencyProperty GridViewHeaderPaddingProperty =
			DependencyProperty.RegisterAttached("GridViewHeaderPadding", typeof(Thickness?), typeof(ListViewColumnResizer), new PropertyMetadata(null, DoRemoveHeaderPadding));

		/// <summary>
		/// If the list is not loaded yet, the padding is applied from a Loaded handler, which reads
		/// the current property value at that time.
		/// </summary>
		private static void DoRemoveHeaderPadding(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var lv = d as ListView;
			if (lv != null)
			{
				if (lv.IsLoaded)
					DoPropagateHeaderPadding(lv);
				else
					lv.Loaded += (s2, e2) =>
						{
							DoPropagateHeaderPadding(lv);
						};
			}
		}

		private static void DoPropagateHeaderPadding(ListView lv)
		{
			var padding = GetGridViewHeaderPadding(lv);
			if (padding != null)
			{
				// Only the first header row presenter found in the tree gets the margin; a null
				// padding leaves the margin unchanged.
				var rowPresenter = WPFTools.FindChild<GridViewHeaderRowPresenter>(lv);
				if (rowPresenter != null)
					rowPresenter.Margin = padding.Value;
			}
		}
		#endregion
	}
}
