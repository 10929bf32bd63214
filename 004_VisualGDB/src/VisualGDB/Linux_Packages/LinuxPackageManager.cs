using System;
using System.Linq;
using Dravidor.GUI.Portable.Legacy;
using VisualTTY;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

namespace VisualGDB.Linux_Packages
{
	/// <summary>
	/// Checks and installs the packages of a Linux machine that a feature needs (valgrind for
	/// profiling): a package counts as installed when its binary is found on the machine's PATH,
	/// and is installed with the machine's package manager (apt-get, else yum) through sudo.
	/// </summary>
	internal class LinuxPackageManager
	{
		readonly RemoteHostSettings _Host;
		readonly ConnectionPool _Connections;

		public LinuxPackageManager(RemoteHostSettings host, ConnectionPool connections)
		{
			_Host = host;
			_Connections = connections;
		}

		CommandRunner2 Connect() => _Connections.Connect(_Host, ConnectionMode.Command, null);

		/// <summary>
		/// True when the package's binary is found; the version is the one the package manager
		/// reports for it, or null when it reports none.
		/// </summary>
		public bool IsInstalled(TestableLinuxPackage package, out string installedVersion)
		{
			installedVersion = null;
			var runner = Connect();
			if (runner.TryFindCommand(package.BinaryToCheck ?? package.DefaultPackageName) != true)
				return false;
			var query = runner.RunCommand("dpkg-query", "-W -f='${Version}' " + package.DefaultPackageName, null, null, -1, CommandFlags.None, null);
			if (!query.Success)
				query = runner.RunCommand("rpm", "-q --qf '%{VERSION}' " + package.DefaultPackageName, null, null, -1, CommandFlags.None, null);
			if (query.Success && query.OutputLines.Count > 0)
				installedVersion = query.OutputLines[0].Trim();
			return true;
		}

		/// <summary>
		/// Checks that the packages are installed; when some are not, asks the user (on the GUI
		/// thread) whether to install them, and installs them if so.
		/// </summary>
		public void ValidateLinuxPackages(TestableLinuxPackage[] packages, IGuiThreadInvoker invoker)
		{
			var missing = packages.Where(p => p != null && !IsInstalled(p, out _)).ToArray();
			if (missing.Length == 0)
				return;
			string question = "The following packages are missing on " + (_Host?.HostName ?? "the build machine") + ":\n" + string.Join("\n", missing.Select(p => p.ToString())) + "\nDo you want to install them now?";
			if (invoker.InvokeGUIAction(() => Dialogs2.AskYesNo(question)))
				Install(missing, null);
		}

		/// <summary>
		/// Installs the packages with the first package manager that the machine has; throws with
		/// the package manager's output when it fails.
		/// </summary>
		public void Install(TestableLinuxPackage[] packages, IItemizedProgressReporter progress)
		{
			var runner = Connect();
			var infos = packages.Select(p => new LinuxPackageInfo { ID = p.DefaultPackageName }).ToArray();
			ILinuxPackageManagerClient client = runner.TryFindCommand("apt-get") == true ? new AptPackageManagerClient() : new YumPackageManagerClient();
			string commandLine = client.GetCommandLineForPackageOperation(infos, LinuxPackageInfo.PackageAction.Install, new PackageCommitOptions { NoPrompt = true });
			progress?.ReportTaskProgress("Installing " + string.Join(", ", packages.Select(p => p.ToString())) + "...");
			var result = runner.RunCommand("sudo", "-n " + commandLine, null, null, -1, CommandFlags.None, null);
			if (!result.Success)
				throw new Exception("Failed to install " + string.Join(", ", packages.Select(p => p.ToString())) + ":\n" + string.Join("\n", result.OutputLines));
		}
	}
}
