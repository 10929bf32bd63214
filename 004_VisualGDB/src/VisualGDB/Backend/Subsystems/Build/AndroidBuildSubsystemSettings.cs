using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Build
{
	/// <summary>
	/// The build settings of an Android project built with the NDK and Ant (AndroidBuildSubsystem).
	/// The XML type name keys saved project files; keep it stable.
	/// </summary>
	[XmlType("com.visualgdb.build.android")]
	public class AndroidBuildSubsystemSettings : AndroidNDKSettingsBase
	{
		/// <summary>
		/// Directories removed on clean besides the NDK's own outputs: relative to the project directory,
		/// separated by ';', with the project's variables expanded.
		/// </summary>
		public string AdditionalDirectoriesToDeleteOnClean;
		/// <summary>
		/// Builds only the native (JNI) code; the Java part and the APK are left to another build.
		/// </summary>
		public bool JNIOnlyBuild;
		/// <summary>
		/// The user's commands that run before the build, after the native build, after the build and
		/// after a clean.
		/// </summary>
		public VisualGDBProjectHelpers.AndroidCustomActions CustomActions;
		/// <summary>
		/// The keystore that signs a release APK (with the project's variables); empty leaves it
		/// unsigned.
		/// </summary>
		public string KeystorePath;
		/// <summary>
		/// Appended to each Ant run after the target (with the project's variables).
		/// </summary>
		public string AdditionalANTArguments;
		/// <summary>
		/// Whether a clean also removes the Ant files of the project.
		/// </summary>
		public bool DeleteANTFilesOnClean;
		/// <summary>
		/// The Android frameworks (by their UniqueID) whose Java projects the project builds with;
		/// null for none.
		/// </summary>
		public AndroidFrameworkReference[] ReferencedFrameworks;
	}
}
