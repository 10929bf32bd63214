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
		public PropertyDictionary ExtraProjectVariables;
		public SpecificIDEInfoBase ProjectSpecificInfo;
		public TracingParameterSet TracingParameters;
	}
}
