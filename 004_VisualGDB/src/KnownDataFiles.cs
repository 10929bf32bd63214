/*
 * Gathers the program's known data files as public static readonly fields, each built from a file
 * name and, for the generic kinds, the type its content maps to. LoadAll hands the class to
 * Create, which reads every public static field through reflection and calls CreateFileIfNotExists
 * on each value that is a ResourcePath. Adding a field is therefore enough to include its file.
 */
using System;
using System.Reflection;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.TestEngine;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VendorSDKManager.BSPBased;
using VisualGDB.Wizard.Windows;

public static class KnownDataFiles
{
	/// <summary>
	/// Calling any static member here first runs the static field initializers, so Create sees
	/// every field already constructed rather than null.
	/// </summary>
	public static void LoadAll ()
	{
		Create(typeof(KnownDataFiles));
	}

	/// <summary>
	/// Walks only the given type's public static fields; instance and non-public fields are not
	/// visited.
	/// </summary>
	private static void Create (Type type)
	{
		foreach(FieldInfo fi in type.GetFields(BindingFlags.Static|BindingFlags.Public))
		{
			// Static fields need no target object, hence null. The as cast yields null for fields
			// of any other type, so those fields are skipped rather than throwing.
			ResourcePath file = fi.GetValue(null) as ResourcePath;

			if(file != null)
				file.CreateFileIfNotExists();

			foreach (Type nested in type.GetNestedTypes())
				Create(nested);
		}
	}

	/// <summary>
	/// Field names need not match file names: IARRules reads IAR.xml and StepIntoSpecificRules
	/// reads StepIntoSpecific.xml. Search by file name when tracing a resource.
	/// </summary>
	public static readonly XmlResource<ArduinoDeviceIDRules> ArduinoDeviceIdRules = new XmlResource<ArduinoDeviceIDRules>("ArduinoDeviceIDRules.xml");

	public static readonly XmlResource<ArduinoPackageSources> ArduinoPackageSources = new XmlResource<ArduinoPackageSources>("ArduinoPackageSources.xml");

	/// <summary>
	/// Plain ResourcePath fields carry no content type, unlike the XmlResource and SettingsResource
	/// fields around them.
	/// </summary>
	public static readonly ResourcePath ARMCCProfile = new ResourcePath("ARMCCProfile.txt");

	public static readonly ResourcePath CXSTM8Profile = new ResourcePath("CXSTM8Profile.txt");

	public static readonly SettingsResource<ClangFormatSchema> ClangFormatSchema = new SettingsResource<ClangFormatSchema>("ClangFormatSchema.xml");

	public static readonly XmlResource<CMakeData> CMakeData = new XmlResource<CMakeData>("CMakeData.xml");

	public static readonly SettingsResource<ExportableMSBuildSettingCollection> ExportableMSBuildSettings = new SettingsResource<ExportableMSBuildSettingCollection>("ExportableMSBuildSettings.xml");

	public static readonly SettingsResource<PropertyList> GCCFlags = new SettingsResource<PropertyList>("GCCFlags.xml");

	public static readonly SettingsResource<PropertyList> LDFlags = new SettingsResource<PropertyList>("LDFlags.xml");

	/// <summary>
	/// These two fields share the ToolchainLoader[] type but name separate files, so each is its
	/// own resource.
	/// </summary>
	public static readonly SettingsResource<ToolchainLoader[]> KnownToolchainsWin32 = new SettingsResource<ToolchainLoader[]>("KnownToolchains-Win32.xml");

	public static readonly SettingsResource<ToolchainLoader[]> KnownToolchainsPortable = new SettingsResource<ToolchainLoader[]>("KnownToolchains-Portable.xml");

	public static readonly SettingsResource<VisualGDB.Backend.RegularExpressionCollection> RegularExpressions = new SettingsResource<VisualGDB.Backend.RegularExpressionCollection>("RegularExpressions.xml");

	public static readonly SettingsResource<SourceFileCategories> SourceFileCategories = new SettingsResource<SourceFileCategories>("SourceFileCategories.xml");

	public static readonly SettingsResource<StepIntoSpecificRules> StepIntoSpecificRules = new SettingsResource<StepIntoSpecificRules>("StepIntoSpecific.xml");

	public static readonly XmlResource<KeilCPUType[]> KeilCPUTypes = new XmlResource<KeilCPUType[]>("KeilCPUTypes.xml");

	public static readonly XmlResource<IARRules> IARRules = new XmlResource<IARRules>("IAR.xml");

	/// <summary>
	/// Three TestFrameworkDefinition fields follow, one file each. A new framework needs only
	/// another field here for LoadAll to pick it up.
	/// </summary>
	public static readonly XmlResource<TestFrameworkDefinition> MbedTestFramework = new XmlResource<TestFrameworkDefinition>("MbedTestFramework.xml");

	public static readonly XmlResource<TestFrameworkDefinition> ESPIDFTestFramework = new XmlResource<TestFrameworkDefinition>("ESPIDFTestFramework.xml");

	/// <summary>
	/// The framework of test programs that run on this machine (projects debugged with GDB here).
	/// </summary>
	public static readonly XmlResource<TestFrameworkDefinition> HostTestFramework = new XmlResource<TestFrameworkDefinition>("HostTestFramework.xml");

	public static readonly XmlResource<KnownHeaderCollection> KnownHeaders = new XmlResource<KnownHeaderCollection>("KnownHeaders.xml");

	public static readonly XmlResource<ProfilerConfiguration> ProfilerConfiguration = new XmlResource<ProfilerConfiguration>("ProfilerConfiguration.xml");

	public static readonly XmlResource<CLanguageStandard[]> LanguageStandards = new XmlResource<CLanguageStandard[]>("LanguageStandards.xml");

	public static readonly XmlResource<TraceablePlatform[]> TraceablePlatforms = new XmlResource<TraceablePlatform[]>("TraceablePlatforms.xml");

	public static readonly XmlResource<SoftwareTracingParameters> SoftwareTracing = new XmlResource<SoftwareTracingParameters>("SoftwareTracing.xml");

	public static readonly XmlResource<EmbeddedDebuggerParameters> EmbeddedDebugger = new XmlResource<EmbeddedDebuggerParameters>("EmbeddedDebugger.xml");

	public static readonly XmlResource<LinuxDebuggerParameters> LinuxDebugger = new XmlResource<LinuxDebuggerParameters>("LinuxDebugger.xml");

	public static readonly XmlResource<ExternalBSPTranslatorRules> BSPTranslators = new XmlResource<ExternalBSPTranslatorRules>("BSPTranslators.xml");

}
