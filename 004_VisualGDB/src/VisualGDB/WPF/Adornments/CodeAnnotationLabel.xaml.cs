/*
 * A WPF label control for code annotations, with an optional icon and a prefix element, that acts
 * as a toggle for a popup. A click raises Clicked, flips IsChecked and reports the new state
 * through CheckedChanged. When the label becomes checked, popup content is created on first use
 * through ProvidePopupContent, or reused, and the popup opens. Content that implements
 * IRequestClosePopup can close the popup itself. Closing the popup unchecks the label, and with
 * AlwaysRecreatePopupContent it also drops and disposes the content.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VisualGDB.WPF.Adornments
{
	public partial class CodeAnnotationLabel : UserControl, IDisposable
	{
		public enum IconType
		{
			None,
			IncomingCall,
			OutgoingCall,
			Timer,
			Tracepoint,
		}

		public static readonly DependencyProperty IconProperty = DependencyProperty.Register ("Icon", typeof(IconType), typeof(CodeAnnotationLabel), new PropertyMetadata (IconType.None));
		public static readonly DependencyProperty LabelProperty = DependencyProperty.Register ("Label", typeof(string), typeof(CodeAnnotationLabel), new PropertyMetadata (null as string));

		/// <summary>
		/// Kept even before the panel is known, so that StackPanel_Loaded can insert it later.
		/// </summary>
		private UIElement _Prefix;

		public IconType Icon
		{
			get
			{
				return (IconType)GetValue (IconProperty);
			}
			set
			{
				SetValue (IconProperty, value);
			}
		}

		public string Label
		{
			get
			{
				return (string)GetValue (LabelProperty);
			}
			set
			{
				SetValue (LabelProperty, value);
			}
		}

		public UIElement Prefix
		{
			get
			{
				return _Prefix;
			}
			set
			{
				// The old prefix is removed before the new one is stored, and the new one goes in
				// at index 0 so it sits before the other children. Before the panel loads, a value
				// is only stored.
				if (_MainPanel != null && _Prefix != null)
					_MainPanel.Children.Remove (_Prefix);

				_Prefix = value;

				if (_MainPanel != null && _Prefix != null)
					_MainPanel.Children.Insert (0, _Prefix);
			}
		}

		public const double DefaultHeight = 13;
		private StackPanel _MainPanel;

		public event Action Clicked;
		public event Action Disposed;

		public CodeAnnotationLabel()
		{
			InitializeComponent ();
		}

		public CodeAnnotationLabel(string label, Action clicked = null)
			: this()
		{
			Label = label;

			if (clicked != null)
				Clicked += clicked;
		}

		public CodeAnnotationLabel(string label, Func<object> provideContent, bool detachPopup = false)
			: this()
		{
			Label = label;
			ProvidePopupContent = provideContent;

			if (detachPopup)
				DetachPopupFromVisualTree(popup);
		}
		
		/// <summary>
		/// Requires the popup's parent to be a Panel. The popup keeps following that panel's
		/// DataContext after removal, so its bindings still resolve.
		/// </summary>
		public static void DetachPopupFromVisualTree(Popup popup)
		{
			var pl = popup.Parent as Panel;
			popup.Placement = PlacementMode.MousePoint;
			popup.DataContext = pl.DataContext;
			pl.DataContextChanged += (s, e) => popup.DataContext = e.NewValue;
			pl.Children.Remove(popup);
		}

		private void ToggleButton_Click (object sender, RoutedEventArgs e)
		{
			if (Clicked != null)
				Clicked ();

			// IsChecked stays true even when no content is available and nothing opens.
			IsChecked = !IsChecked;

			if (CheckedChanged != null)
				CheckedChanged (IsChecked);

			if (IsChecked)
			{
				if (PopupContent == null)
					PopupContent = ProvidePopupContent == null ? null : ProvidePopupContent();

				if (PopupContent != null)
				{
					var rcp = PopupContent as IRequestClosePopup;

					// Any earlier subscription is removed first, so content kept between openings
					// holds a single subscription.
					if (rcp != null)
					{
						rcp.RequestClosePopup -= Rcp_RequestClosePopup;
						rcp.RequestClosePopup += Rcp_RequestClosePopup;
					}

					popup.IsOpen = true;
				}
			}
		}

		private void Rcp_RequestClosePopup ()
		{
			popup.IsOpen = false;
		}


		public object PopupContent
		{ 
			get
			{
				return content.Content;
			}
			set
			{
				content.Content = value;
			}
		}

		public interface IRequestClosePopup
		{
			event Action RequestClosePopup;
		}

		public Func<object> ProvidePopupContent;
		public bool AlwaysRecreatePopupContent;
		public bool IsChecked;
		public event Action<bool> CheckedChanged;

		private void popup_Closed (object sender, EventArgs e)
		{
			// CheckedChanged is not raised here.
			IsChecked = false;
			if (AlwaysRecreatePopupContent)
			{
				var oldContent = PopupContent;
				// With the content cleared, the next check calls ProvidePopupContent again.
				PopupContent = null;
				var oldRcp = oldContent as IRequestClosePopup;
				if (oldRcp != null)
					oldRcp.RequestClosePopup -= Rcp_RequestClosePopup;
				(oldContent as IDisposable)?.Dispose ();
			}
		}

		private void popup_Opened (object sender, EventArgs e)
		{
		}

		private void StackPanel_Loaded (object sender, RoutedEventArgs e)
		{
			_MainPanel = sender as StackPanel;
			// Setting the stored prefix again inserts it now. If Loaded fires again, the setter's
			// removal step keeps a single copy.
			Prefix = _Prefix;
		}

		public void Dispose ()
		{
			// Only raises Disposed. Popup content is not disposed here.
			if (Disposed != null)
				Disposed ();
		}
	}
}
