using System.Windows.Forms;
using System.Xml.Schema;
using System.Xml.Serialization;
using ZalmeZa;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Build.CMake;
using System.ServiceProcess;

namespace VisualGDB.Backend.Subsystems.Build
{
	/// <summary>
	/// The XML type name keys saved project files; keep it stable.
	/// </summary>
	[XmlType("com.visualgdb.build.android.gradle")]
	public class AndroidGradleBuildSubsystemSettings : AndroidNDKSettingsBase
	{
		public const string DefaultCMakeSubdirectory = "src/main/cpp";

		public string CMakeListsSubdirectory;
		public string GradleFlavorOverride;
		public string AdditionalGradleArguments;
		public string AppSubdirectory = "app";
		public string OutputSubdirectory;
		/// <summary>
		/// Placeholder macros are expanded elsewhere. For example, with flavor "free" and build
		/// "Debug" the path ends in manifests\full\free\Debug\AndroidManifest.xml.
		/// </summary>
		public string IntermediateManifestFile = "$(SourceDir)\\$(GradleAppSubdirectory)\\build\\intermediates\\manifests\\full\\$(GradleFlavor)\\$(GradleBuildName)\\AndroidManifest.xml";
		/// <summary>
		/// With flavor "Free" and build "Release" this gives "assembleFreeRelease".
		/// </summary>
		public string BuildTaskName = "assemble$(GradleFlavorCapitalized)$(GradleBuildName)";
		/// <summary>
		/// The wildcard stands for one path segment between configuration and obj, so a match is
		/// needed to resolve it.
		/// </summary>
		public string LibraryDirectory = "build\\intermediates\\cxx\\$(ConfigurationName)\\*\\obj";
	}

	public class AndroidNDKSettingsBase : BuildSubsystemSettingsBase
	{
		public string AndroidPlatform;
		public string CygwinPath;								//If Cygwin is in a non-default location, specify its path here. Append trailing backslash.
		public string AdditionalBuildArguments;
		public string IntelliSenseEABI;							//This one will be passed to the compiler when VS does the IntelliSense compilation
		public bool IsDebugConfiguration;
		public bool DoNotEditAndroidManifest;
		public bool CopyGDBServerBinaries;						//Older toolchains (GCC 4.6 and ealier) need to copy these files manually.
	}
}
