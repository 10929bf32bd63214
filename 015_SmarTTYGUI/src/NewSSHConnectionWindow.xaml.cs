/*
 * Code-behind for the SSH connection dialog that passes all state to a NewConnectionController,
 * which is also the data context, and relays view-only events to it. PasswordBox contents cannot
 * be bound, so load and change handlers copy the password and passphrase between the boxes and the
 * controller by hand. The controller closes the window by raising CloseRequested, whose value
 * becomes DialogResult, and reports errors through ReportException.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ManagedLibSSH2.Connections;

using Dravidor.GUI.Portable.Services;

using VisualTTY;
using VisualTTY.Backend;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Interaction logic for NewSSHConnectionWindow.xaml
	/// </summary>
	public partial class NewSSHConnectionWindow : Window
	{
		public NewSSHConnectionWindow(SSHConnectionSettings settings, CustomizationForSmarTTY customization, PortableGUIService guiService)
		{
			InitializeComponent();
			DataContext = Controller = new NewConnectionController(settings, customization, guiService);
			Controller.CloseRequested += r => DialogResult = r;
			Controller.ReportException += Controller_ReportException;
		}

		private void Controller_ReportException(Exception ex)
		{
			// A SecurityException selects the password text so the user can retype it at once;
			// txtPassword stays null until that box has loaded, hence the null checks.
			if (ex is SecurityException)
			{
				txtPassword?.SelectAll();
				txtPassword?.Focus();
			}
			MessageBoxes.Exception(ex);
		}

		public NewConnectionController Controller { get; }
		PasswordBox txtPassword;

		/// <summary>
		/// Keeps a reference to the box so Controller_ReportException can focus it later.
		/// </summary>
		void PasswordBox_Loaded(object sender, RoutedEventArgs e)
		{
			txtPassword = sender as PasswordBox;
			(sender as PasswordBox).Password = Controller.Password;
		}

		void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			Controller.Password = (sender as PasswordBox).Password;
		}

		private void Browse_Click(object sender, RoutedEventArgs e)
		{
			Controller.BrowseForKeyFile();
		}

		private void PassphraseBox_Loaded(object sender, RoutedEventArgs e)
		{
			(sender as PasswordBox).Password = Controller.Passphrase;
		}

		private void PassphraseBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			Controller.Passphrase = (sender as PasswordBox).Password;
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Pushes the focused TextBox's text to its binding source before Connect, so an
				// edit still in the box is not missed if that binding updates only on focus loss.
				if(Keyboard.FocusedElement is TextBox focussedControl)
				{
					focussedControl.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
				}
				Controller.Connect();
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		void Cancel_Click(object sender, RoutedEventArgs e)
		{
			Controller.Cancel();
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			// Escape cancels through the controller instead of closing the window directly, and is
			// marked handled so it goes no further.
			if (e.Key == Key.Escape)
			{
				Controller.Cancel();
				e.Handled = true;
			}
			base.OnPreviewKeyDown(e);
		}

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Controller can still be null if this fires while InitializeComponent runs, before
			// the constructor assigns it.
			var text = Controller?.HostName;
			if (text == null)
				return;

			int i = text.IndexOf('@');
			if (i != -1)
			{
				Controller.UserName = text.Substring(0, i);
				Controller.HostName = text.Substring(i + 1);
				txtHostName.SelectionStart = txtHostName.Text.Length;
				txtHostName.SelectionLength = 0;
			}
		}
	}
}
