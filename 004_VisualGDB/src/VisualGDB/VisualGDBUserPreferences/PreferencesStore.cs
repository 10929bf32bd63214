using System;
using System.IO;

namespace VisualGDB.VisualGDBUserPreferences
{
	/// <summary>
	/// One XML file of user preferences: read on first use, written back on Save.
	/// </summary>
	public class PreferencesStore
	{
		readonly string _FilePath;
		readonly Type _Type;
		object _Value;

		public PreferencesStore(string filePath, Type type)
		{
			_FilePath = filePath;
			_Type = type;
		}

		/// <summary>
		/// The preferences read from the file; when there are none (no file, or it cannot be
		/// read), a new object if create is set, else null.
		/// </summary>
		public object GetValue(bool create)
		{
			if (_Value == null && File.Exists(_FilePath))
			{
				try
				{
					using (var stream = File.OpenRead(_FilePath))
						_Value = new System.Xml.Serialization.XmlSerializer(_Type).Deserialize(stream);
				}
				catch
				{
				}
			}
			if (_Value == null && create)
				_Value = Activator.CreateInstance(_Type);
			return _Value;
		}

		/// <summary>
		/// The debug preferences read from the file (of the debug subsystem's own type, such as
		/// the embedded one's); null when there are none.
		/// </summary>
		public DebugPreferencesBase Debug => GetValue(false) as DebugPreferencesBase;

		/// <summary>
		/// The user's smart terminal preferences for the project, kept with the debug preferences in
		/// the same file (made when there are none yet); Save writes them.
		/// </summary>
		public GardaTec.Terminal.LocalSmartTerminalPreferences Terminal
		{
			get => (GetValue(true) as DebugPreferencesBase)?.SmartTerminal;
			set
			{
				if (GetValue(true) is DebugPreferencesBase preferences)
					preferences.SmartTerminal = value;
			}
		}

		/// <summary>
		/// Writes the preferences back; nothing is written when they were never read or made.
		/// </summary>
		public void Save()
		{
			if (_Value == null)
				return;
			string dir = Path.GetDirectoryName(_FilePath);
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			BSPEngine.XmlTools.SaveObject(_Value, _FilePath, new Type[0]);
		}
	}
}
