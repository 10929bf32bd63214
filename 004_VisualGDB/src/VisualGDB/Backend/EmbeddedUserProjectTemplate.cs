using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Backend
{
	/// <summary>
	/// A template exported from an embedded project: its device profile, the debug method with the
	/// package it comes from, and the framework packages it references.
	/// </summary>
	public class EmbeddedUserProjectTemplate : UserProjectTemplate.UserProjectTemplate
	{
		public EmbeddedProfile Profile;
		public EmbeddedDebugSubsystemSettings DebugSettings;
		public string DebugMethodPackageID;
		public string[] ReferencedEFPs;
	}
}
