/*
 * Supplies OK and Cancel buttons. A click raises OKClicked or CancelClicked and then, unless a
 * handler set Cancel on the passed args, sets the hosting window's DialogResult to true or false.
 * SetDialogResult walks up the visual tree to the nearest Window. Setting DialogResult on a window
 * that was not shown as a dialog throws InvalidOperationException, which is caught and ignored, so
 * the bar can sit in ordinary windows as well. The default captions are "_OK" and "_Cancel", where
 * the underscore marks the access key.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls.Basic
{
	/// <summary>
	/// Interaction logic for OKCancelBar.xaml
	/// </summary>
	[Obfuscation(Exclude = true)]
	public partial class OKCancelBar : UserControl
	{
		public OKCancelBar()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty OKButtonTextProperty = DependencyProperty.Register(nameof(OKButtonText), typeof(string), typeof(OKCancelBar), new PropertyMetadata("_OK"));
		public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register(nameof(CancelButtonText), typeof(string), typeof(OKCancelBar), new PropertyMetadata("_Cancel"));
		public static readonly DependencyProperty OKButtonEnabledProperty = DependencyProperty.Register(nameof(OKButtonEnabled), typeof(bool), typeof(OKCancelBar), new PropertyMetadata(true));
		public static readonly DependencyProperty OKButtonVisibilityProperty = DependencyProperty.Register(nameof(OKButtonVisibility), typeof(Visibility), typeof(OKCancelBar), new PropertyMetadata(Visibility.Visible));

		public string OKButtonText { get => (string)GetValue(OKButtonTextProperty); set => SetValue(OKButtonTextProperty, value); }
		public string CancelButtonText { get => (string)GetValue(CancelButtonTextProperty); set => SetValue(CancelButtonTextProperty, value); }

		private void SetDialogResult(bool value)
		{
			// Climbs visual parents starting from this control; if no Window is found, the loop
			// ends and nothing is set.
			for (var current = (DependencyObject)this; current != null; current = VisualTreeHelper.GetParent(current))
				if (current is Window wnd)
				{
					try
					{
						wnd.DialogResult = value;
					}
					catch (System.InvalidOperationException) //The window is not a dialog
					{
					}

					// Stops at the nearest Window whether or not the assignment threw, so outer
					// windows are never touched.
					return;
				}
		}

		public bool OKButtonEnabled
		{
			get => (bool)GetValue(OKButtonEnabledProperty); set => SetValue(OKButtonEnabledProperty, value);
		}

		public Visibility OKButtonVisibility
		{
			get => (Visibility)GetValue(OKButtonVisibilityProperty); set => SetValue(OKButtonVisibilityProperty, value);
		}

		public event System.EventHandler<CancellableEventArgs> OKClicked;

		public class CancellableEventArgs : System.EventArgs
		{
			/// <summary>
			/// Handlers set this to true to keep the window open; the value left after all handlers
			/// have run decides.
			/// </summary>
			public bool Cancel;
		}

		public event System.EventHandler<CancellableEventArgs> CancelClicked;

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			// Each click gets new args, so a Cancel set during an earlier click does not carry
			// over.
			var args = new CancellableEventArgs();
			OKClicked?.Invoke(this, args);

			if (!args.Cancel)
				SetDialogResult(true);
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			var args = new CancellableEventArgs();
			CancelClicked?.Invoke(this, args);

			if (!args.Cancel)
				SetDialogResult(false);
		}
	}
}
