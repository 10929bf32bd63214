/*
 * Shows a BasicStatusMessage and hides itself whenever that message is null. Assigning Status goes
 * through StatusProperty, and OnPropertyChanged switches Visibility to match. Cancel_Click turns a
 * click into a CancelClicked event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.WPF.Basics;

namespace Dravidor.GUI.Portable.Controls.Status
{
	/// <summary>
	/// Shows one status line (text and progress) with a button that raises CancelClicked; hidden
	/// while Status is null.
	/// </summary>
	public partial class BasicStatusPresenter : UserControl
	{
		public static readonly StyledProperty<BasicStatusMessage> StatusProperty = PortablePropertyFactory<BasicStatusMessage>.Register<BasicStatusPresenter>(nameof(Status), null);

		public BasicStatusMessage Status
		{
			get => StatusProperty.GetValue(this);
			set => StatusProperty.SetValue(this, value);
		}

		public event EventHandler CancelClicked;

		public BasicStatusPresenter()
		{
			InitializeComponent();
			// Status defaults to null, so the control starts in the hidden state that
			// OnPropertyChanged gives a null Status.
			Visibility = Visibility.Collapsed;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Visibility depends only on whether the new value is null, not on what the message
			// holds.
			if (StatusProperty.MatchesProperty(e.Property))
				Visibility = e.NewValue == null ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// Raises CancelClicked but leaves Status as it is, so the control stays visible until a
		/// handler changes Status.
		/// </summary>
		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			CancelClicked?.Invoke(this, EventArgs.Empty);
		}
	}
}
