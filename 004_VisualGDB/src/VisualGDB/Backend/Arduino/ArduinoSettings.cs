using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VisualGDB.Backend.Arduino
{
	/// <summary>
	/// The global Arduino settings (the Arduino options page, VisualGDBSettings.Arduino): the
	/// package directories, the library directories of every Arduino project and the package and
	/// library index locations.
	/// </summary>
	public class ArduinoSettings
	{
		public const string DefaultPackageIndexURL = "https://downloads.arduino.cc/packages/package_index.json";

		/// <summary>
		/// The Arduino data directories that hold the installed packages (packages/...) and their
		/// package indexes; the first one is where packages are installed.
		/// </summary>
		public string[] PackageDirectories = { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Arduino15") };

		public string[] LibraryDirectories = { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Arduino", "libraries") };

		/// <summary>
		/// Package indexes of other board platforms, read after the default one.
		/// </summary>
		public string[] AdditionalPackageIndexURLs = new string[0];

		public string[] LibraryIndexURLs = { "https://downloads.arduino.cc/libraries/library_index.json" };

		[XmlIgnore]
		public string[] EffectivePackageIndexURLs => new[] { DefaultPackageIndexURL }.Concat(AdditionalPackageIndexURLs ?? new string[0]).ToArray();
	}
}
