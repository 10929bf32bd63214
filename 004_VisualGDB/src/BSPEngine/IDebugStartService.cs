using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// What a debug method's controller gets from the core when it starts its stub: the variables
	/// to expand, the device, the program, and a way to launch tools.
	/// </summary>
	public interface IDebugStartService
	{
		/// <summary>
		/// The system variables (SYS:...) that the method's command lines may name.
		/// </summary>
		Dictionary<string, string> SystemDictionary { get; }

		/// <summary>
		/// The device being debugged; null when the stub probes it itself.
		/// </summary>
		LoadedBSP.ConfiguredMCU MCU { get; }

		/// <summary>
		/// The program being debugged; null when there is none.
		/// </summary>
		string TargetPath { get; }

		IExternalToolInstance LaunchCommandLineTool(CommandLineToolLaunchInfo info);

		/// <summary>
		/// The device already holds the program as it is now, from an earlier session that
		/// programmed it.
		/// </summary>
		bool IsCurrentFirmwareAlreadyProgrammed();

		/// <summary>
		/// Records that the device now holds the program as it is now.
		/// </summary>
		void OnFirmwareProgrammedSuccessfully();
	}
}
