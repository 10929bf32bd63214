using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Win32;
using VisualTTY;
using ZalmeZa.Terminal;
using ColorWrapper = VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper;

namespace ManagedLibSSH2.Settings
{
	/// <summary>
	/// The settings of the SSH terminal program (look, terminal behaviour, editor, transfer
	/// folders), kept as XML in a value of the program's registry key.
	/// </summary>
	public class GlobalSettings
	{
		public const string RegistryKeyPath = @"SOFTWARE\Dravidor\SmarTTY\Settings";
		public const string RegistryValueName = "GlobalSettings";

		public enum ScrollbarMode
		{
			ShowNearRelevantEdge,
			DisplayAlways,
			HideAlways,
		}

		public class EditorColors
		{
			public ColorWrapper BackColor, TextColor, LineNumberBackground, LineNumberForeground;
		}

		public class EditorSettings
		{
			public int TabSize = 4;
			public bool ShowLineNumbers = true;
			public string TemporaryDirectory = "/tmp";
			public EditorColors DarkColors = new EditorColors
			{
				BackColor = System.Drawing.Color.FromArgb(30, 30, 30),
				TextColor = System.Drawing.Color.Gainsboro,
				LineNumberBackground = System.Drawing.Color.FromArgb(45, 45, 45),
				LineNumberForeground = System.Drawing.Color.DarkGray,
			};
			public EditorColors LightColors = new EditorColors
			{
				BackColor = System.Drawing.Color.White,
				TextColor = System.Drawing.Color.Black,
				LineNumberBackground = System.Drawing.Color.WhiteSmoke,
				LineNumberForeground = System.Drawing.Color.Gray,
			};

			public EditorColors GetEffectiveColors(SmarTTYTheme theme) => theme == SmarTTYTheme.Dark ? DarkColors : LightColors;
		}

		public SmarTTYTheme Theme = SmarTTYTheme.Dark;
		public HeaderOrientation TabHeaderOrientation = HeaderOrientation.Top;
		public HeaderOrientation SessionHeaderOrientation = HeaderOrientation.Top;
		public ScrollbarMode VerticalScrollbarMode = ScrollbarMode.ShowNearRelevantEdge;
		public ScrollbarMode HorizontalScrollbarMode = ScrollbarMode.ShowNearRelevantEdge;

		public string FontName;
		public double FontSize;
		public ColorWrapper DefaultTextColor;
		public TerminalColors PaletteOverride;
		public BeepMode BeepMode = BeepMode.SystemBeep;
		public string BeepFileName;
		public bool CopyOnSelection;
		public bool ShowUnrecognizedCharactersAsHex;
		/// <summary>
		/// Blocks of received data larger than this (in bytes) are shown once they are complete;
		/// 0 shows every block at once.
		/// </summary>
		public int LargeBlockCutoffPoint;
		public bool AutoWrapLines = true;
		public bool AutoCloseTabs = true;
		public bool UseCtrlShortcuts = true;
		public bool InterceptCtrlClipboardShortcuts;
		public bool ShowMinimalisticModeWarning = true;
		public bool ShowCtrlInsertWarnings = true;
		/// <summary>
		/// Shift+PageUp/PageDown scroll the terminal's history instead of going to the session.
		/// </summary>
		public bool ShiftPageXXToScroll = true;
		/// <summary>
		/// Alt+letter goes to the session as ESC followed by the letter.
		/// </summary>
		public bool SendAltPlusLetterToSession = true;
		/// <summary>
		/// The mouse wheel sends Up/Down keys to the session (Alt+wheel still scrolls).
		/// </summary>
		public bool EmulateDirectionKeysWithMouseWheel;

		/// <summary>
		/// A property, as the settings window binds it.
		/// </summary>
		public string DefaultDownloadDirectory { get; set; }
		public string DefaultUploadDirectory = "~";
		public bool OpenLocalDirAfterDownload;

		public XServerType XServer;
		public string XServerPath;

		public EditorSettings Editor = new EditorSettings();
		public VirtualTerminalSettings VirtualTerminal = new VirtualTerminalSettings();

		/// <summary>
		/// The font that the terminals use: the chosen one, or Courier New 10.
		/// </summary>
		public System.Drawing.Font ComputeEffectiveFont()
		{
			string name = string.IsNullOrEmpty(FontName) ? "Courier New" : FontName;
			float size = FontSize > 0 ? (float)FontSize : 10;
			return new System.Drawing.Font(name, size);
		}

		static RegistryKey OpenKey() => Registry.CurrentUser.CreateSubKey(RegistryKeyPath);

		/// <summary>
		/// The saved settings; null when none are saved or they cannot be read.
		/// </summary>
		public static GlobalSettings Load()
		{
			try
			{
				using (var key = OpenKey())
				{
					var xml = key.GetValue(RegistryValueName) as string;
					if (string.IsNullOrEmpty(xml))
						return null;
					return FromXml(xml);
				}
			}
			catch
			{
				return null;
			}
		}

		public void Save()
		{
			using (var key = OpenKey())
				key.SetValue(RegistryValueName, ToXml());
		}

		static readonly XmlSerializer Serializer = new XmlSerializer(typeof(GlobalSettings));

		public string ToXml()
		{
			using (var writer = new StringWriter())
			{
				Serializer.Serialize(writer, this);
				return writer.ToString();
			}
		}

		public static GlobalSettings FromXml(string xml)
		{
			using (var reader = new StringReader(xml))
				return (GlobalSettings)Serializer.Deserialize(reader);
		}

		/// <summary>
		/// A deep copy, for editing in a dialog.
		/// </summary>
		public GlobalSettings Clone() => FromXml(ToXml());

		/// <summary>
		/// Puts every value of this object into the other one (which may be referenced elsewhere).
		/// </summary>
		public void CopyValuesTo(GlobalSettings target)
		{
			foreach (var field in typeof(GlobalSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
				field.SetValue(target, field.GetValue(this));
			target.DefaultDownloadDirectory = DefaultDownloadDirectory;
		}
	}
}
