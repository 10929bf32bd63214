using System.Xml.Serialization;


namespace VisualGDB.Android
{
	/// <summary>
	/// One Android platform of the catalog (AndroidPlatforms.xml): its SDK API level, the NDK
	/// platform that goes with it and the names of its folder under the SDK's "platforms".
	/// </summary>
	public class AndroidPlatformInfo
	{
		public int SDKVersion;
		public int NDKVersion;
		public string DirectoryName;
		public string NewStyleDirectoryName;
		public string NDKDirectoryName;

		/// <summary>
		/// Set when the installed folder was found under <see cref="NewStyleDirectoryName"/>.
		/// </summary>
		[XmlIgnore]
		public bool MatchedByNewStyleDirectoryName;
	}
}
