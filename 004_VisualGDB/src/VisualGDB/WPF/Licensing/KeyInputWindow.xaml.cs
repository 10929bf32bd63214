using System;
using System.Globalization;
using System.Windows;

namespace VisualGDB.WPF.Licensing
{
	/// <summary>
	/// Takes a product key from the user and stores it where /setkey: stores it (the
	/// RegistrationKey value, 12 bytes). Storing a key registers nothing by itself: whoever set
	/// GlobalFormClosed (LicenseChecker) activates it with the server once the window closes.
	/// </summary>
	public partial class KeyInputWindow : Window
	{
		/// <summary>
		/// Runs after the window has closed with a key stored.
		/// </summary>
		public static Action GlobalFormClosed;

		public KeyInputWindow()
		{
			InitializeComponent();
		}

		public static void RequestCode()
		{
			bool stored = AppHost.Invoke(() => AppHost.ShowDialog(new KeyInputWindow()) == true);
			if (stored)
				GlobalFormClosed?.Invoke();
		}

		/// <summary>
		/// Spaces and dashes between the digit groups are ignored.
		/// </summary>
		static byte[] ParseKey(string text)
		{
			string hex = text.Replace(" ", "").Replace("-", "");
			if (hex.Length != 24)
				return null;
			byte[] key = new byte[12];
			for (int i = 0; i < key.Length; i++)
			{
				if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out key[i]))
					return null;
			}
			return key;
		}

		void OK_Click(object sender, RoutedEventArgs e)
		{
			byte[] key = ParseKey(KeyBox.Text.Trim());
			if (key == null)
			{
				ErrorText.Text = "The key must consist of 24 hexadecimal digits.";
				return;
			}
			AppHost.OpenRegistryKey(true).SetValue("RegistrationKey", key);
			DialogResult = true;
		}
	}
}
