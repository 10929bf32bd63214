using BSPEngine;

/// <summary>
/// What the export of a project's stand-alone BSP as a BSP package (BspExporter) takes: the new
/// package's identity and folder, the device's name, and the frameworks and samples that go into
/// the package.
/// </summary>
public class BSPCopyingParameters
{
	public string TargetDirectory;
	public string ID;
	public string Version;
	public string Name;
	public string DeviceName;
	public CopiedFramework[] Frameworks;
	public CopiedSample[] Samples;

	/// <summary>
	/// A framework copied into the package's frameworks/ShortName folder from its own Directory.
	/// </summary>
	public class CopiedFramework
	{
		public string ShortName;
		public string Directory;
		public EmbeddedFramework Framework;
		public EmbeddedFrameworkPackage Package;
	}

	/// <summary>
	/// A sample project copied into the package's samples/ShortName folder.
	/// </summary>
	public class CopiedSample
	{
		public string ShortName;
		public string[] Frameworks;
		public SampleFile[] AllFiles;
	}

	public class SampleFile
	{
		/// <summary>
		/// The path inside the sample's folder.
		/// </summary>
		public string RelativeName;
		public string FullName;
	}
}
