using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using BSPEngine;
using VisualGDB.Common_GUI.Tools;

namespace VisualGDB.Common_GUI
{
	/// <summary>
	/// What the windows and path fields remember between runs (the last directory picked for a
	/// key, the last place of each window), kept in one XML file in the program's data folder and
	/// shared by every window of the program.
	/// </summary>
	public class CommonGUIPreferences
	{
		public const string FileName = "GUIPreferences.xml";

		/// <summary>
		/// A monitor as the window places were saved for: its device name, bounds and whether it
		/// was the primary one.
		/// </summary>
		public struct ScreenSummary
		{
			public string DeviceName;
			public Rectangle Bounds;
			public bool Primary;

			public ScreenSummary(Screen screen)
			{
				DeviceName = screen.DeviceName;
				Bounds = screen.Bounds;
				Primary = screen.Primary;
			}
		}

		/// <summary>
		/// The last place of a window type: its normal bounds, whether it was maximized and the
		/// monitors there were at the time.
		/// </summary>
		public class RememberedWindowRectangle
		{
			public string WindowID;
			public Rectangle Rectangle;
			public bool IsMaximized;
			public ScreenSummary[] AllScreens;
		}

		public class RememberedPath
		{
			public string Key;
			public string Path;
		}

		public List<RememberedWindowRectangle> LastKnownWindowRectangles = new List<RememberedWindowRectangle>();
		public List<RememberedPath> RememberedPaths = new List<RememberedPath>();

		static CommonGUIPreferences _Instance;

		public static string FilePath => System.IO.Path.Combine(AppHost.DataDirectory, FileName);

		public static CommonGUIPreferences Instance
		{
			get
			{
				if (_Instance == null)
					Refresh();
				return _Instance;
			}
		}

		/// <summary>
		/// Reads the file again, so that what other windows saved since is seen. A missing or
		/// unreadable file gives empty preferences.
		/// </summary>
		public static void Refresh()
		{
			CommonGUIPreferences preferences = null;
			try
			{
				if (File.Exists(FilePath))
					preferences = XmlTools.LoadObject<CommonGUIPreferences>(FilePath);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "cannot read " + FilePath);
			}
			_Instance = preferences ?? new CommonGUIPreferences();
		}

		/// <summary>
		/// False (and the reason in the log) when the file cannot be written.
		/// </summary>
		public bool TrySave()
		{
			try
			{
				Directory.CreateDirectory(AppHost.DataDirectory);
				XmlTools.SaveObject(this, FilePath);
				return true;
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "cannot save " + FilePath);
				return false;
			}
		}

		/// <summary>
		/// Remembers the path picked for the key (a project, a path field); with saveNow the file is
		/// written at once.
		/// </summary>
		public void RememberPath(string key, string path, bool saveNow)
		{
			if (key == null)
				return;
			var entry = RememberedPaths.Find(p => p.Key == key);
			if (entry == null)
				RememberedPaths.Add(entry = new RememberedPath { Key = key });
			entry.Path = path;
			if (saveNow)
				TrySave();
		}

		/// <summary>
		/// The path remembered for the key, or defaultPath when there is none.
		/// </summary>
		public string TryGetPath(string key, string defaultPath)
		{
			return RememberedPaths.Find(p => p.Key == key)?.Path ?? defaultPath;
		}

		/// <summary>
		/// Makes the window come back where it was last closed (see WindowLocationManager).
		/// </summary>
		internal static void ManageWindowLocation(Window window, WindowLocationManager.WindowSizeLimits sizeLimits, BasicWindowSettings settings)
		{
			new WindowLocationManager(window, sizeLimits, settings);
		}
	}
}
