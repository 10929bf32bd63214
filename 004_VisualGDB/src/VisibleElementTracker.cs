/*
 * Tracks which UI elements are currently visible and exposes their data contexts of type Ty as a
 * cached array, which is pushed to ItemsChanged whenever the timer registered on the control
 * fires. Elements join through OnElementLoaded, which records their visibility and hooks their
 * visibility, data-context and unload events. Unloading removes the element and unhooks those
 * events. Every change sets a dirty flag, so Items rebuilds the array only on the first read after
 * a change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.GUI;

internal class VisibleElementTracker<Ty> where Ty : class, IPresentableElement
{
    private Ty[] _cachedItems;
    private readonly UserControl _control;
    /// <summary>
    /// Being a set, it holds each element once, so repeated visible reports for the same element
    /// add no duplicate item.
    /// </summary>
    private HashSet<FrameworkElement> _elements = new HashSet<FrameworkElement>();
    private bool _dirty = true;

    public VisibleElementTracker(UserControl control, int interval)
    {
        _control = control;
        VisibilityBasedTimer.Set(control, interval, new Action(OnTimerTick), default(DispatcherPriority?));
    }

    public event Action<Ty[]> ItemsChanged;

    public void UpdateVisibility(FrameworkElement element, bool visible)
    {
        if (element != null)
        {
            if (visible)
                _elements.Add(element);
            else
                _elements.Remove(element);
            _dirty = true;
        }
    }

    /// <summary>
    /// Both values are ignored; any data-context change only forces a rebuild on the next read of
    /// Items.
    /// </summary>
    public void MarkDirty(object oldValue, object newValue)
    {
        _dirty = true;
    }

    public Ty[] Items
    {
        get
        {
            if (_dirty)
            {
                // Elements whose DataContext is not a Ty map to null and are dropped, so three
                // visible elements with one foreign context yield a two-item array.
                _cachedItems = DataExtensions.WhereNotNullArray<Ty>(DataExtensions.ArraySelect<FrameworkElement, Ty>(_elements, e => e.DataContext as Ty));
                _dirty = false;
            }
            return _cachedItems;
        }
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        FrameworkElement element = sender as FrameworkElement;
        if (element != null)
            UpdateVisibility(element, element.IsVisible);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        MarkDirty(e.OldValue, e.NewValue);
    }

    public void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        FrameworkElement element = sender as FrameworkElement;
        if (element != null)
        {
            UpdateVisibility(element, element.IsVisible);
            element.DataContextChanged += OnDataContextChanged;
            element.IsVisibleChanged += OnIsVisibleChanged;
            // The Unloaded handler is what removes these three subscriptions again.
            element.Unloaded += OnElementUnloaded;
        }
    }

    private void OnElementUnloaded(object sender, RoutedEventArgs e)
    {
        FrameworkElement element = sender as FrameworkElement;
        if (element != null)
        {
            UpdateVisibility(element, false);
            element.DataContextChanged -= OnDataContextChanged;
            element.IsVisibleChanged -= OnIsVisibleChanged;
            element.Unloaded -= OnElementUnloaded;
        }
    }

    private void OnTimerTick()
    {
        // Handlers get the cached array on every tick, even when nothing changed since the
        // previous one.
        ItemsChanged?.Invoke(Items);
    }
}
