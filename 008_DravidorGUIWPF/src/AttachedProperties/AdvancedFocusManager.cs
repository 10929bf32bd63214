/*
 * Attaches auto-focus behaviour to a FrameworkElement through the AutoFocusMode attached property.
 * Setting the property runs OnFocusOnLoadChanged, which disposes any FocuserImpl already stored on
 * the element in FocuserInstanceProperty and then stores a new one unless the mode is None. Each
 * FocuserImpl hooks Loaded and IsVisibleChanged. On Loaded it focuses at once if the element is
 * visible, and each later visibility change while the element is loaded and visible queues a focus
 * attempt at ContextIdle priority.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF.AttachedProperties
{


	public class AdvancedFocusManager
	{
		public static readonly DependencyProperty AutoFocusModeProperty = DependencyProperty.RegisterAttached("AutoFocusMode", typeof(AutoFocusMode), typeof(AdvancedFocusManager), new PropertyMetadata(AutoFocusMode.None, OnFocusOnLoadChanged));

		public static AutoFocusMode GetAutoFocusMode(DependencyObject obj)
		{
			return (AutoFocusMode)obj.GetValue(AutoFocusModeProperty);
		}

		public static void SetAutoFocusMode(DependencyObject obj, AutoFocusMode value)
		{
			obj.SetValue(AutoFocusModeProperty, value);
		}

		private class FocuserImpl : IDisposable
		{
			private FrameworkElement _Element;
			private AutoFocusMode _Mode;

			public FocuserImpl(FrameworkElement el, AutoFocusMode mode)
			{
				_Element = el;
				_Mode = mode;
				_Element.Loaded += _Element_Loaded;
				_Element.IsVisibleChanged += _Element_IsVisibleChanged;
			}

			void _Element_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				// Both checks are repeated in DoFocusDelayed, because the element can be hidden or
				// unloaded before the queued call runs.
				if(_Element.IsLoaded && _Element.IsVisible)
					_Element.Dispatcher.BeginInvoke(new Action(DoFocusDelayed), DispatcherPriority.ContextIdle);
			}

			private void DoFocus()
			{
				_Element.Focus();
				// Only a TextBox gets its text selected; any other element in this mode is just
				// focused.
				if (_Mode == AutoFocusMode.FocusAndSelectAllOnLoad)
				{
					var txt = _Element as TextBox;
					if (txt != null)
						txt.SelectAll();
				}
			}

			void DoFocusDelayed()
			{
				// The call runs from the dispatcher queue, so an exception is logged here instead
				// of reaching the code that set the property.
				try
				{
					if (_Element.IsLoaded && _Element.IsVisible)
						DoFocus();
				}
				catch (Exception ex)
				{
					GUIService.LogException(ex, "while trying to focus an element");
				}
			}

			void _Element_Loaded(object sender, RoutedEventArgs e)
			{
				if (_Element.IsLoaded && _Element.IsVisible)
					DoFocus();
				//else:
				//If the element is not visible, Focus() does not work. Therefore we defer focusing until the element becomes visible.
			}

			public void Dispose()
			{
				_Element.Loaded -= _Element_Loaded;
				_Element.IsVisibleChanged -= _Element_IsVisibleChanged;
			}
		}

		/// <summary>
		/// Holds an instance of FocuserImpl to make sure it does not get garbage-collected.
		/// </summary>
		public static readonly DependencyProperty FocuserInstanceProperty = DependencyProperty.RegisterAttached("FocuserInstance", typeof(FocuserImpl), typeof(AdvancedFocusManager), new PropertyMetadata(null));

		private static void OnFocusOnLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue is AutoFocusMode)
			{
				var mode = (AutoFocusMode)e.NewValue;
				var el = d as FrameworkElement;
				if (el != null)
				{
					(d.GetValue(FocuserInstanceProperty) as IDisposable)?.Dispose();
					if (mode == AutoFocusMode.None)
						d.SetValue(FocuserInstanceProperty, null);
					else
						d.SetValue(FocuserInstanceProperty, new FocuserImpl(el, mode));
				}
			}
		}
	}
}
