namespace VisualGDB.Backend.Arduino.ArduinoPackageTypes
{
	/// <summary>
	/// A tool that platforms depend on ("tools" of a packager in a package index), with one
	/// archive per host system.
	/// </summary>
	public class ArduinoTool
	{
		public string name;
		public string version;
		public HostArchive[] systems;

		public class HostArchive
		{
			public string host;
			public string url;
			public string archiveFileName;
			public string checksum;
			public string size;
		}

		public override string ToString() => name + " " + version;
	}
}
