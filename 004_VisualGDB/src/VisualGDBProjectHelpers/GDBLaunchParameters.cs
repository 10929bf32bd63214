using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// How GDB is started for a session: which GDB, its environment and, where it differs from the
	/// project's, the machine it runs on. The subclasses say what GDB does once started.
	/// </summary>
	[XmlInclude(typeof(GDBLaunchParametersNewInstance))]
	[XmlInclude(typeof(GDBLaunchParametersPython))]
	[XmlInclude(typeof(GDBLaunchParametersAttach))]
	[XmlInclude(typeof(GDBLaunchParametersCustom))]
	[XmlInclude(typeof(GDBLaunchParametersAndroid))]
	public abstract class GDBLaunchParameters
	{
		/// <summary>
		/// Null uses the GDB of the toolchain.
		/// </summary>
		public string GDBExe;
		public ModifiedEnvirionment GDBEnvironment;
		public RemoteHostSettings RemoteHostOverride;

		/// <summary>
		/// A copy that can be edited without changing this one; the environment and host objects are
		/// shared.
		/// </summary>
		public GDBLaunchParameters Clone()
		{
			return (GDBLaunchParameters)MemberwiseClone();
		}
	}
}
