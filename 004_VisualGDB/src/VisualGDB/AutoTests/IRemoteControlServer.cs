/*
 * Declares the remote-control surface that automated tests call. Queries return debugger session
 * logs, program console text, memory explorer nodes and statistics, peripheral registers, header
 * discovery state and tool window contents. Setup calls install packages, set tool locations, open
 * SSH or remote connections, redirect ports and change environment variables.
 */
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using MeldeTia;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;

namespace VisualGDB.AutoTests
{
	public interface IRemoteControlServer
	{
		void RequestSignalsDialog();
		string[] GetGDBSessionLog();
		string GetProgramConsoleContents();
		/// <summary>
		/// Takes a node path and returns a string array; how the path is split is up to the
		/// implementer.
		/// </summary>
		string[] LookupMemoryExplorerNode(string path);
		/// <summary>
		/// Returns a TestableMemoryUtilizationSummary, a serializable pair of Used and Total
		/// counts, for the memory named by memName.
		/// </summary>
		TestableMemoryUtilizationSummary GetMemoryExplorerStatistics(string memName);
		IPeripheralRegisterController GetPeripheralRegisterWindow();

		/// <summary>
		/// Takes a regex string naming the packages to leave out of the update.
		/// </summary>
		void InstallLatestPackageVersions(string excludedPackagesRegex);
		void EnsureSSHConnectionExists(string hostName, string userName, string password);
		void ReloadBSPList();
		void SetXMingLocation(string location);
		void SetCMakeLocation(string location);
		ILinuxTargetWrapper ConnectToRemoteMachine(string hostName, string userName);
		void EnableGDBServerPortRedirection(int oldPort, int newPort);
		bool IsDebugSessionActive();
		/// <summary>
		/// This property is write-only: tests can set it, but the interface offers no way to read
		/// it back.
		/// </summary>
		bool AndroidStartupDebuggingEnabled { set; }
		string[] VerifyAssemblyIntegrity();
		void StartHeaderDiscoveryBarTesting();
		void StartDebugBarTesting();
		CppProjectEngine.SourceBars.HeaderDiscoveryBarModel.HeaderDiscoveryStateSnapshot GetHeaderDiscoveryStateSnapshot();
		void DisableSettingSuggestionPopupsUntilEndOfSession();
		void SetEnvironmentVariable(string key, string value);
		IRemoteControlledAdvancedProject LookupAdvancedProjectByFullName(string name);
		string GetActiveClangIntelliSenseDocument();
		/// <summary>
		/// Looks up a tool window by its title and returns its WPF control tree wrapped for
		/// inspection.
		/// </summary>
		IWPFControlWrapper GetToolWindowContents(string windowTitle);
	}
}
