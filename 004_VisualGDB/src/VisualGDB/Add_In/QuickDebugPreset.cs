using System.IO;
using System.Xml.Serialization;
using BSPEngine;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// A program or embedded binary debugged without a project (the Quick Debug command): the
	/// settings it is started with (ProgramQuickDebugSettings or EmbeddedQuickDebugSettings) and the
	/// GDB settings that replace the defaults. Each saved preset is one file in the presets folder.
	/// </summary>
	public class QuickDebugPreset : XmlTools.SerializableObjectWithFileNameTracking
	{
		public string Name;
		public QuickDebugSettingsBase Settings;
		/// <summary>
		/// Replaces the default GDB settings of the session when set.
		/// </summary>
		public GDBController.GDBSettings GDBSettings;
		/// <summary>
		/// The assembly-qualified type of the project extension to load (VisualGDBProjectSettings2.ProjectExtension).
		/// </summary>
		public string ProjectExtension;
		/// <summary>
		/// The alternate debug commands offered for the session (VisualGDBProjectSettings2.DebuggerSetups).
		/// </summary>
		public AlternateDebuggerSetup[] CustomDebug;
		/// <summary>
		/// Set when the preset is also listed in the team's shared settings.
		/// </summary>
		public bool IsShared;

		/// <summary>
		/// The preset that the last Quick Debug session was started with.
		/// </summary>
		public static QuickDebugPreset LastUsedPreset;
		/// <summary>
		/// When set, a normal debug command starts LastUsedPreset instead of the project.
		/// </summary>
		public static bool InterceptNormalDebugging;

		public static readonly SerializableObjectCollection<QuickDebugPreset> Manager = new SerializableObjectCollection<QuickDebugPreset>(Path.Combine(AppHost.CacheRoot, "QuickDebugPresets"), ".xml", p => p.Name);

		public void Save()
		{
			Manager.Save(this, null);
		}
	}

	[XmlInclude(typeof(ProgramQuickDebugSettings))]
	[XmlInclude(typeof(EmbeddedQuickDebugSettings))]
	public abstract class QuickDebugSettingsBase
	{
	}
}
