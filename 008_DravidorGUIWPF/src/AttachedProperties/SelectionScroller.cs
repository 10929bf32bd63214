/*
 * Keeps a ListBox's selected item scrolled into view through attached properties. Setting
 * SelectionScrollMode on a ListBox to anything other than None creates a ScrollerImpl and stores
 * it in a private attached property of that box. The ScrollerImpl listens to selection,
 * visibility, load and item-container changes, and setting the mode back to None disposes the
 * instance and drops it. AutoScrolledItem lets a binding push an item to scroll to through the
 * same instance. Each request is kept as pending, so an item that could not be scrolled while the
 * box was hidden is scrolled when the box later raises Loaded or IsVisibleChanged while visible
 * and loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Dravidor.GUI.WPF.AttachedProperties
{
    public class SelectionScroller
    {
        /// <summary>
        /// The change handler ignores any target that is not a ListBox. With the default None, no
        /// scroller exists until a different mode is set.
        /// </summary>
        public static readonly DependencyProperty SelectionScrollModeProperty = DependencyProperty.RegisterAttached("SelectionScrollMode", typeof(SelectionScrollingMode), typeof(SelectionScroller), new PropertyMetadata(SelectionScrollingMode.None, OnScrollSelectionIntoViewChanged));
        /// <summary>
        /// This only takes effect while a scroller instance exists, so in XAML the mode has to be
        /// set before this value arrives. A value set earlier is not scrolled until it changes
        /// again, and null values are ignored.
        /// </summary>
        public static readonly DependencyProperty AutoScrolledItemProperty = DependencyProperty.RegisterAttached("AutoScrolledItem", typeof(object), typeof(SelectionScroller), new PropertyMetadata(null, OnAutoScrolledItemChanged));

        /// <summary>
        /// Holds the ScrollerImpl for one box, and is null while the mode is None.
        /// </summary>
        static readonly DependencyProperty AutoScrollerInstanceProperty = DependencyProperty.RegisterAttached("AutoScrollerInstance", typeof(ScrollerImpl), typeof(SelectionScroller), new PropertyMetadata());

        public static SelectionScrollingMode GetSelectionScrollMode(DependencyObject obj)
        {
            return (SelectionScrollingMode)obj.GetValue(SelectionScrollModeProperty);
        }

        public static void SetSelectionScrollMode(DependencyObject obj, SelectionScrollingMode value)
        {
            obj.SetValue(SelectionScrollModeProperty, value);
        }

        public static object GetAutoScrolledItem(DependencyObject obj)
        {
            return obj.GetValue(AutoScrolledItemProperty);
        }

        public static void SetAutoScrolledItem(DependencyObject obj, object value)
        {
            obj.SetValue(AutoScrolledItemProperty, value);
        }

        private static void OnScrollSelectionIntoViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is SelectionScrollingMode mode && d is ListBox box)
            {
                (d.GetValue(AutoScrollerInstanceProperty) as IDisposable)?.Dispose();

                // The previous instance is disposed first so its event handlers come off the box
                // before a new instance subscribes. Without this, every mode change would add
                // another set of handlers to the same box.
                d.SetValue(AutoScrollerInstanceProperty, mode == SelectionScrollingMode.None ? null : new ScrollerImpl(box, mode));
            }
        }

        private static void OnAutoScrolledItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null && d.GetValue(AutoScrollerInstanceProperty) is ScrollerImpl impl )
            {
                impl.ScrollItemIntoView(e.NewValue);
            }
        }

        /// <summary>
        /// Owns the event subscriptions on one ListBox, and Dispose must run before the instance is
        /// replaced so no handlers stay attached.
        /// </summary>
        private class ScrollerImpl : IDisposable
        {
            ListBox _Box;
            readonly SelectionScrollingMode _Mode;

            public ScrollerImpl(ListBox box, SelectionScrollingMode mode)
            {
                _Box = box;
                _Mode = mode;
                _Box.SelectionChanged += _Box_SelectionChanged;
                _Box.IsVisibleChanged += _Box_IsVisibleChanged;
                _Box.ItemContainerGenerator.ItemsChanged += ItemContainerGenerator_ItemsChanged;
                _Box.Loaded += _Box_Loaded;
            }

            private void ItemContainerGenerator_ItemsChanged(object sender, ItemsChangedEventArgs e)
            {
                // A change to the item containers can move the selected item, so it is requested
                // again. The request goes through ScrollItemIntoView and so also respects the
                // pointer check.
                if (_Box.SelectedItem != null)
                    ScrollItemIntoView(_Box.SelectedItem);
            }

            private void _Box_Loaded(object sender, RoutedEventArgs e)
            {
                // Loaded and IsVisibleChanged both replay the pending item, which covers a
                // selection made while the box was hidden or not yet loaded.
                if (_Box.IsVisible && _Box.IsLoaded && _PendingSelection != null)
                    DoScrollIntoView(_PendingSelection);
            }

            private void _Box_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                if (_Box.IsVisible && _Box.IsLoaded && _PendingSelection != null)
                    DoScrollIntoView(_PendingSelection);
            }

            public void ScrollItemIntoView(object item)
            {
                // The item is stored even when no scroll happens, and a null item clears any
                // earlier pending item. While the pointer is over the box nothing scrolls, so the
                // list is not moved under it.
                _PendingSelection = item;
                if (!_Box.IsMouseOver && _Box.IsVisible && item != null)
                    DoScrollIntoView(item);
            }

            void _Box_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Only a single newly selected item is scrolled to. Additions of several items,
                // and pure deselections, clear the pending item.
                if (e.AddedItems?.Count == 1)
                    ScrollItemIntoView(e.AddedItems[0]);
                else
                    ScrollItemIntoView(null);
            }

            private void DoScrollIntoView(object item)
            {
                // This is null while the item's container has not been generated, for example an
                // item outside a virtualized range.
                var ui = _Box.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;

                if (_Mode == SelectionScrollingMode.CenterView)
                {
                    try
                    {
                        if (_Box.Template.FindName("PART_ScrollViewer", _Box) is ScrollViewer scroller)
                        {
                            // The arithmetic treats ViewportHeight and VerticalOffset as counts of
                            // items. With 10 visible items and selected index 23, the desired top
                            // item is 18. If the current offset is 17, the difference 1 is not
                            // above 10/4 = 2 and nothing moves; if the offset is 5, the view jumps
                            // to 18.
                            int visibleItems = (int)scroller.ViewportHeight;
                            int selectedIndex = _Box.Items.IndexOf(item);
                            if (selectedIndex >= 0)
                            {
                                int desiredTopItem = selectedIndex - visibleItems / 2;
                                if (desiredTopItem < 0)
                                    desiredTopItem = 0;

                                if (Math.Abs((int)scroller.VerticalOffset - desiredTopItem) > visibleItems / 4)
                                {
                                    scroller.ScrollToVerticalOffset(desiredTopItem);
                                }
                            }
                        }

                        // Scrolling may have generated the container, so it is looked up again for
                        // the visibility test below.
                        if (ui == null)
                            ui = _Box.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                    }
                    catch (Exception ex)
                    {
                        GUIService.LogException(ex, "failed to scroll item into view");
                    }
                }

                // Any mode other than CenterView comes straight here. When no visible container
                // was found, the code falls back to ListBox.ScrollIntoView.
                if (ui?.IsVisible != true)
                    _Box?.ScrollIntoView(item);
            }

            public void Dispose()
            {
                _Box.SelectionChanged -= _Box_SelectionChanged;
                _Box.IsVisibleChanged -= _Box_IsVisibleChanged;
                _Box.Loaded -= _Box_Loaded;
                _Box.ItemContainerGenerator.ItemsChanged -= ItemContainerGenerator_ItemsChanged;
            }

            /// <summary>
            /// Holds the last requested item, which Loaded and IsVisibleChanged replay. It is not
            /// cleared after a successful scroll, so a later Loaded or visibility change scrolls to
            /// it again.
            /// </summary>
            object _PendingSelection;
        }
    }
}
