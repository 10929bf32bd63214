using System;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using ManagedLibSSH2.Settings;
using Microsoft.Win32;
using VisualTTY;

namespace SmarTTY.GUI
{
	/// <summary>
	/// What the windows remember between runs (layout modes, the connection list's look, the main
	/// window's place), kept as XML in a value of the program's registry key.
	/// </summary>
	public class CommonGUIPreferences
	{
		public const string RegistryValueName = "GUIPreferences";

		public bool ProbeConnections = true;
		public ConnectionSortMode SortMode = ConnectionSortMode.LastUse;
		public ShownConnectionTypes ShownConnections = new ShownConnectionTypes { SSH = true };
		public bool Minimalistic;
		public bool FullScreen;
		public WindowPlacement MainWindow = new WindowPlacement();

		/// <summary>
		/// A window's normal bounds and whether it was maximized; an empty placement leaves the
		/// window as it is.
		/// </summary>
		public class WindowPlacement
		{
			public double Left, Top, Width, Height;
			public bool Maximized;

			public void Apply(Window window)
			{
				if (Width <= 0 || Height <= 0)
					return;
				window.WindowStartupLocation = WindowStartupLocation.Manual;
				window.Left = Left;
				window.Top = Top;
				window.Width = Width;
				window.Height = Height;
				if (Maximized)
					window.WindowState = WindowState.Maximized;
			}

			public void Save(Window window)
			{
				var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
				if (bounds.IsEmpty)
					return;
				Left = bounds.Left;
				Top = bounds.Top;
				Width = bounds.Width;
				Height = bounds.Height;
				Maximized = window.WindowState == WindowState.Maximized;
			}
		}

		static readonly XmlSerializer Serializer = new XmlSerializer(typeof(CommonGUIPreferences));

		/// <summary>
		/// The saved preferences, or the defaults when none are saved; null when they cannot be
		/// read.
		/// </summary>
		public static CommonGUIPreferences Load()
		{
			try
			{
				using (var key = Registry.CurrentUser.CreateSubKey(GlobalSettings.RegistryKeyPath))
				{
					var xml = key.GetValue(RegistryValueName) as string;
					if (string.IsNullOrEmpty(xml))
						return new CommonGUIPreferences();
					using (var reader = new StringReader(xml))
						return (CommonGUIPreferences)Serializer.Deserialize(reader);
				}
			}
			catch
			{
				return null;
			}
		}

		public void Save()
		{
			using (var writer = new StringWriter())
			{
				Serializer.Serialize(writer, this);
				using (var key = Registry.CurrentUser.CreateSubKey(GlobalSettings.RegistryKeyPath))
					key.SetValue(RegistryValueName, writer.ToString());
			}
		}
	}
}
