namespace VisualGDB.Backend.Arduino.ArduinoPackageTypes
{
	/// <summary>
	/// A board platform as a package index lists it ("platforms" of a packager), or as read from
	/// an installed platform's platform.txt and boards.txt.
	/// </summary>
	public class ArduinoPlatform
	{
		public string name;
		public string architecture;
		public string version;
		public string category;
		public string url;
		public string archiveFileName;
		public string checksum;
		public string size;
		public Board[] boards;
		public ToolDependency[] toolsDependencies;

		public class Board
		{
			public string name;
		}

		public class ToolDependency
		{
			public string packager;
			public string name;
			public string version;
		}

		public override string ToString() => name + " " + version;
	}
}
