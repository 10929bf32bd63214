using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// A known place where a toolchain may be installed: the registry value that holds its path
	/// (PathDetectionKey, e.g. "SOFTWARE\Vendor\*\InstallPath", with wildcards; "@" names a key's
	/// default value), how many trailing components to strip from that value and what to append,
	/// the file that must exist for a hit, and further detection rules. A <see cref="Toolchain"/>
	/// in the list also carries the definition to use for the directories found.
	/// </summary>
	[XmlInclude(typeof(Toolchain))]
	public class ToolchainLoader
	{
		public string ToolchainID;
		public string ToolchainName;
		public string PathDetectionKey;
		public int PathDetectionKeyStrip;
		public string PathDetectionSuffix;
		public string ValidityTestFile;
		public ToolchainDetectionRule[] AutoDetectionRules;
	}
}
