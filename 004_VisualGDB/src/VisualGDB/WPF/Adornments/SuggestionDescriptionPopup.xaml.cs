/*
 * Shows a suggestion's description through a DataModel set as DataContext, and 200 ms after each
 * load opens a separate fading Popup over linkButton. The popup holds a copy of linkButton with
 * the same style and the LocationLabel text, on the background of the nearest parent Border.
 * Pressing that copy, or clicking the original, runs Button_Click, which invokes the caller's
 * EventHandler; Unloaded closes the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Dravidor.GUI.WPF;
using Dravidor.GUI.Portable.Tools;

namespace VisualGDB.WPF.Adornments
{
	/// <summary>
	/// Interaction logic for SuggestionDescriptionPopup.xaml
	/// </summary>
	public partial class SuggestionDescriptionPopup : UserControl
	{
		Popup _Popup;
		DispatcherTimer _HyperlinkTimer;

		public SuggestionDescriptionPopup(string description, string locationHint, string locationLabel, EventHandler handler)
		{
			InitializeComponent();
			DataContext = new DataModel(description, locationHint, locationLabel, handler);
			Loaded += SuggestionDescriptionPopup_Loaded;
			Unloaded += SuggestionDescriptionPopup_Unloaded;
			// Acts as a one-shot delay: the tick handler disables the timer first, so it fires
			// once for each enable made in Loaded.
			_HyperlinkTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(200) };
			_HyperlinkTimer.Tick += _HyperlinkTimer_Tick;
		}

		private void _HyperlinkTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				_HyperlinkTimer.IsEnabled = false;
				// Skips creating the popup if the control was unloaded during the 200 ms wait.
				if (!IsLoaded)
					return;
				var btn = new Button() { Style = linkButton.Style, Content = (DataContext as DataModel)?.LocationLabel };
				var b = this.FindVisualParent<Border>();
				// PreviewMouseDown runs the handler as soon as the mouse is pressed on the copy,
				// without waiting for a full click.
				btn.PreviewMouseDown += Btn_PreviewMouseDown;
				_Popup = new Popup()
				{
					Child = new Border() { Background = b?.Background, Child = btn },
					CustomPopupPlacementCallback = PlacePopup,
					Placement = PlacementMode.Custom,
					PlacementTarget = linkButton,
					IsOpen = true,
					PopupAnimation = PopupAnimation.Fade
				};
			}
			catch { }
		}

		private void Btn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			Button_Click(sender, e);
		}

		private void SuggestionDescriptionPopup_Unloaded(object sender, RoutedEventArgs e)
		{
			if(_Popup != null)
			{
				_Popup.IsOpen = false;
				_Popup = null;
				_HyperlinkTimer.IsEnabled = false;
			}
		}

		private void SuggestionDescriptionPopup_Loaded(object sender, RoutedEventArgs e)
		{
			_HyperlinkTimer.IsEnabled = true;
		}

		CustomPopupPlacement[] PlacePopup(Size popupSize, Size targetSize, Point offset)
		{
			// A single placement at offset (0,0) from the target's top-left corner, so the popup
			// sits directly on top of linkButton.
			return new[] { new CustomPopupPlacement(new Point(), PopupPrimaryAxis.Vertical) };
		}

		public class DataModel
		{
			public DataModel(string description, string locationHint, string locationLabel, EventHandler handler)
			{
				Description = description;
				LocationHint = locationHint;
				LocationLabel = locationLabel;
				Handler = handler;
			}

			public string Description { get; }
			public string LocationHint { get; }
			public string LocationLabel { get; }
			public EventHandler Handler { get; }
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				(DataContext as DataModel)?.Handler?.Invoke(this, System.EventArgs.Empty);
			}
			catch(Exception ex)
			{
				Dialogs2.ReportException(ex);
			}
		}
	}
}
