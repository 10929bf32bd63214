/*
 * Sizes the columns of a GridView-based ListView so that columns with a weight share whatever
 * width the unweighted columns leave free. Setting HasAutoSizedColumns to true on a ListView
 * creates a ListViewColumnAutoResizer and stores it in a private attached property. Setting it to
 * false disposes that resizer and clears it. The resizer recalculates column widths when the list
 * loads, resizes or changes visibility, when its items presenter resizes, and when a column raises
 * PropertyChanged. It also keeps the horizontal scroll offset pinned at zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	public class ListViewColumnResizer
	{
		#region The dependency property that stores the AutoSizedColumn associated with a GridViewColumn
		/// <summary>
		/// Private attached property that holds each ListView's resizer instance, so the change
		/// handler can find it and dispose it later.
		/// </summary>
		private static readonly DependencyProperty AutoSizeContextProperty =
			DependencyProperty.RegisterAttached("AutoColumnSizeContext", typeof(object), typeof(ListViewColumnResizer), new PropertyMetadata(null));
		#endregion

		#region public static double GetAutoSizedColumnWeight(DependencyObject obj)
		public static double GetAutoSizedColumnWeight(DependencyObject obj)
		{
			return (double)obj.GetValue(AutoSizedColumnWeightProperty);
		} 
		#endregion

		#region public static void SetAutoSizedColumnWeight(DependencyObject obj, double value)
		public static void SetAutoSizedColumnWeight(DependencyObject obj, double value)
		{
			obj.SetValue(AutoSizedColumnWeightProperty, value);
		} 
		#endregion

		#region public static double AutoSizedColumnWeight.....
		/// <summary>
		/// The default NaN marks a column as not auto-sized, so it keeps its width and that width
		/// is subtracted from the space the weighted columns share.
		/// </summary>
		public static readonly DependencyProperty AutoSizedColumnWeightProperty =
			DependencyProperty.RegisterAttached("AutoSizedColumnWeight", typeof(double), typeof(ListViewColumnResizer), new PropertyMetadata(double.NaN));
		#endregion

		#region public static bool GetHasAutoSizedColumns(DependencyObject obj)
		public static bool GetHasAutoSizedColumns(DependencyObject obj)
		{
			return (bool)obj.GetValue(HasAutoSizedColumnsProperty);
		} 
		#endregion

		#region public static void SetHasAutoSizedColumns(DependencyObject obj, bool value)
		public static void SetHasAutoSizedColumns(DependencyObject obj, bool value)
		{
			obj.SetValue(HasAutoSizedColumnsProperty, value);
		} 
		#endregion
		#region public static bool HasAutoSizedColumns .....
		public static readonly DependencyProperty HasAutoSizedColumnsProperty =
			DependencyProperty.RegisterAttached("HasAutoSizedColumns", typeof(bool),
			typeof(ListViewColumnResizer), new PropertyMetadata(false, OnAutoSizedColumnsChanged));

		/// <summary>
		/// Per-list helper kept in AutoSizeContextProperty while HasAutoSizedColumns is true;
		/// Dispose detaches the list, column, presenter and scroll handlers.
		/// </summary>
		public class ListViewColumnAutoResizer : IDisposable
		{
			ListView _ListView;

			bool _PresenterQueried;
			ItemsPresenter _Presenter;
			ScrollViewer _ScrollViewer;

			public ListViewColumnAutoResizer(ListView lv)
			{
				_ListView = lv;
				_ListView.Loaded += _ListView_Loaded;
				_ListView.SizeChanged += _ListView_SizeChanged;
				_ListView.IsVisibleChanged += _ListView_IsVisibleChanged; ;
				UpdateListViewLayout();
			}

			void AttachToColumn(GridViewColumn col)
			{
				var notifier = col as INotifyPropertyChanged;
				if (notifier != null)
				{
					// Removing the handler before adding it means repeated Loaded events never
					// subscribe the same column twice.
					notifier.PropertyChanged -= Column_PropertyChanged;
					notifier.PropertyChanged += Column_PropertyChanged;
				}
			}

			void Column_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				var col = sender as GridViewColumn;
				if (col != null)
					UpdateListViewLayout(col);
			}

			void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				// Only columns that are added or swapped in get hooked; other collection actions
				// are ignored here.
				if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
				{
					if (e.NewItems != null)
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
				UpdateListViewLayout();
			}

			void _Presenter_SizeChanged(object sender, SizeChangedEventArgs e)
			{
				UpdateListViewLayout();
			}

			void _ListView_Loaded(object sender, RoutedEventArgs e)
			{
				UpdateListViewLayout();
				var view = _ListView.View as GridView;
				if (view != null)
				{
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
				var view = _ListView.View as GridView;
				if (view != null)
				{
					view.Columns.CollectionChanged -= Columns_CollectionChanged;
					foreach (var col in view.Columns)
					{
						var notifier = col as INotifyPropertyChanged;
						if (notifier != null)
							notifier.PropertyChanged -= Column_PropertyChanged;
					}
				}
				if (_Presenter != null)
					_Presenter.SizeChanged -= _Presenter_SizeChanged;
				if (_ScrollViewer != null)
					_ScrollViewer.ScrollChanged -= _ScrollViewer_ScrollChanged;
			}

			void _ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
			{
				try
				{
					// Any horizontal scroll is undone at once, because the weighted columns are
					// sized to fit without scrolling.
					if (e.HorizontalChange != 0 && _ScrollViewer.HorizontalOffset != 0)
						_ScrollViewer.ScrollToHorizontalOffset(0);
				}
				catch { }
			}

			void UpdateListViewLayout(GridViewColumn columnToIgnore = null)
			{
				// Before the list loads, or while it is hidden, no widths are computed; the later
				// Loaded or IsVisibleChanged event runs this again.
				if (!_ListView.IsLoaded || !_ListView.IsVisible)
					return;

				try
				{
					var gridView = _ListView.View as GridView;
					if (gridView == null) return;

					// Rough width used when no items presenter is found: the list width minus a
					// fixed 12 and the system vertical scrollbar width.
					var availableSize = _ListView.ActualWidth - 12 - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;

					try
					{
						// The template is searched only once, even if the lookup returns null, so
						// the presenter and scroll handlers are attached at most once.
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
							availableSize = _Presenter.ActualWidth;
							// The horizontal scrollbar is hidden, which pairs with the
							// ScrollChanged handler that keeps the offset at zero.
							ScrollViewer.SetHorizontalScrollBarVisibility(_ListView, ScrollBarVisibility.Hidden);
							_ScrollViewer?.ScrollToHorizontalOffset(0);
						}
					}
					catch { }

					var weightedColumns = new Dictionary<GridViewColumn, double>();

					double totalWeight = 0;
					foreach (var col in gridView.Columns)
					{
						var w = GetAutoSizedColumnWeight(col);
						// Unweighted columns, and the column whose own property change started
						// this pass, keep their current width, and that width is taken from the
						// available space.
						if (double.IsNaN(w) || col == columnToIgnore)
							availableSize -= col.ActualWidth;
						else
						{
							totalWeight += w;
							weightedColumns[col] = w;
						}
					}

					// If the fixed columns already fill the width, or no column has a weight, the
					// weighted columns keep their current widths.
					if (availableSize > 0 && totalWeight > 0)
					{
						foreach (var kv in weightedColumns)
							kv.Key.Width = Math.Floor((availableSize * kv.Value) / totalWeight);
					}
				}
				catch (Exception)
				{
				}

			}
		} 

		private static void OnAutoSizedColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var lv = d as ListView;
			if (lv != null)
			{
				var flag = e.NewValue as bool?;
				if (flag != null)
				{
					// If the flag turns true while a resizer already exists, nothing happens, so a
					// list never gets two resizers.
					var disposable = lv.GetValue(AutoSizeContextProperty) as ListViewColumnAutoResizer;
					if (disposable != null)
					{
						if (flag == false)
						{
							disposable.Dispose();
							lv.ClearValue(AutoSizeContextProperty);
						}
					}
					else if (flag == true)
						lv.SetValue(AutoSizeContextProperty, new ListViewColumnAutoResizer(lv));
				}
			}
		}
		#endregion
	}
}
