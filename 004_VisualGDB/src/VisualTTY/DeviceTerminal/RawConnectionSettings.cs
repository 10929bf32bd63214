/*
 * Pairs one terminal's settings with an icon name and the file they are stored in, and writes them
 * to that file as XML; FileName itself is not serialized.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace VisualTTY.DeviceTerminal
{
	public class RawConnectionSettings
	{
		public DeviceTerminalSettings Settings;
		[XmlIgnore]
		public string FileName;
		public string Icon;

		public void Save()
		{
			XmlSerializer ser = new XmlSerializer(typeof(RawConnectionSettings));
			// File.Create overwrites any existing file, so FileName must be set first.
			using (var writer = File.Create(FileName))
				ser.Serialize(writer, this);
		}

		public void UpdateLastUsedTime()
		{
			if (string.IsNullOrEmpty(FileName))
				return;

			// Settings must be non-null; the timestamp is stored before the whole object is saved
			// again.
			Settings.LastConnectionTime = DateTime.Now.ToFileTime();
			Save();
		}
	}
}
