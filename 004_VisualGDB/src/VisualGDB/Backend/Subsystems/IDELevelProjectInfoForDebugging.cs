using BSPEngine;

namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// What the IDE passes on about a project when it is debugged, run or traced; the command line
	/// reads it from /prjinfo:&lt;xml&gt;.
	/// </summary>
	public class IDELevelProjectInfoForDebugging
	{
		public string TargetPath;
		/// <summary>
		/// The configuration and platform the IDE has selected; null leaves the project's own.
		/// </summary>
		public string ConfigurationNameOverride;
		public string ExplicitPlatformName;
		public LinkerScriptInfo KnownLinkerScript;
		public PropertyDictionary ExtraProjectVariables;
		public SpecificIDEInfoBase ProjectSpecificInfo;
		public TracingParameterSet TracingParameters;
	}
}
