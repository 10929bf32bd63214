using System;
using System.IO;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

/// <summary>
/// The deployment of a Linux project's built files (its program and the outputs of the projects
/// it references) to the machines they run on, and the gdbserver that runs them there.
/// </summary>
internal static class DeploymentModel
{
	/// <summary>
	/// One built file, where it is copied to, and how it is started under a gdbserver.
	/// </summary>
	public class DeploymentTarget
	{
		public readonly string ProjectName;
		public FileTransferAction Transfer;
		public LauncherSource Launcher;
		public RemoteDebugSubsystemSettings.DeploymentCondition Condition;

		public DeploymentTarget(string projectName)
		{
			ProjectName = projectName;
		}

		public DeployedItemSummary GetSummary()
		{
			return new DeployedItemSummary
			{
				ProjectName = ProjectName,
				Source = FormatLocation(Transfer?.SourceHost, Transfer?.SourceFilePath),
				Destination = FormatLocation(Transfer?.DestinationHost, Transfer?.DestinationFilePath),
				Condition = Condition,
			};
		}

		static string FormatLocation(RemoteHostSettings host, string path)
		{
			return RemoteHostSettings.IsValid(host) ? host.HostName + ":" + path : path;
		}

		/// <summary>
		/// Copies the file: on one machine in place (cp keeps its mode and time), between machines
		/// through this computer. A host that is not set is this computer.
		/// </summary>
		public void Deploy(PathSegments context)
		{
			var transfer = Transfer;
			if (transfer.SourceFilePath == transfer.DestinationFilePath && RemoteHostSettings.AreEqual(transfer.SourceHost, transfer.DestinationHost))
				return;

			context.ReportLine(string.Format("Deploying {0} to {1}...", FormatLocation(transfer.SourceHost, transfer.SourceFilePath), FormatLocation(transfer.DestinationHost, transfer.DestinationFilePath)), ZalmeZa.Building.OutputLineType.Info);
			bool sourceIsLocal = !RemoteHostSettings.IsValid(transfer.SourceHost), destinationIsLocal = !RemoteHostSettings.IsValid(transfer.DestinationHost);
			if (sourceIsLocal && destinationIsLocal)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(transfer.DestinationFilePath));
				File.Copy(transfer.SourceFilePath, transfer.DestinationFilePath, true);
				return;
			}

			if (RemoteHostSettings.AreEqual(transfer.SourceHost, transfer.DestinationHost))
			{
				var runner = context.GetCommandRunner(transfer.SourceHost, false);
				runner.TryCreateDirectory(PathUtil2.ParentDirectory(transfer.DestinationFilePath));
				runner.RunCommandChecked("cp", string.Format("-p \"{0}\" \"{1}\"", transfer.SourceFilePath, transfer.DestinationFilePath));
				return;
			}

			string localCopy = transfer.SourceFilePath;
			string tempFile = null;
			try
			{
				if (!sourceIsLocal)
				{
					localCopy = tempFile = Path.GetTempFileName();
					context.GetCommandRunner(transfer.SourceHost, false).DownloadFileChecked(transfer.SourceFilePath, localCopy);
				}

				if (destinationIsLocal)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(transfer.DestinationFilePath));
					File.Copy(localCopy, transfer.DestinationFilePath, true);
				}
				else
				{
					var runner = context.GetCommandRunner(transfer.DestinationHost, false);
					runner.TryCreateDirectory(PathUtil2.ParentDirectory(transfer.DestinationFilePath));
					if (!runner.UploadFile(transfer.DestinationFilePath, localCopy))
						throw new Exception("Cannot copy " + transfer.SourceFilePath + " to " + FormatLocation(transfer.DestinationHost, transfer.DestinationFilePath));
				}
			}
			finally
			{
				if (tempFile != null)
					File.Delete(tempFile);
			}
		}
	}

	/// <summary>
	/// The command that starts the gdbserver for a deployed file, worked out when it is needed.
	/// </summary>
	public class LauncherSource
	{
		readonly Func<string> _Resolve;

		public LauncherSource(Func<string> resolve)
		{
			_Resolve = resolve;
		}

		public string Command => _Resolve();
	}

	/// <summary>
	/// How the session's program is started under a gdbserver: the gdbserver of the launch
	/// parameters (GDBServerOverride, with the project's variables expanded; "gdbserver" from the
	/// PATH otherwise) listening on their port.
	/// </summary>
	public class LaunchSettings
	{
		readonly GDBLaunchParametersWithMainEXEAndOptionalGDBServer _Parameters;
		readonly BuildEnvironment _Environment;

		public LaunchSettings(GDBLaunchParametersWithMainEXEAndOptionalGDBServer parameters, BuildEnvironment environment)
		{
			_Parameters = parameters;
			_Environment = environment;
		}

		/// <summary>
		/// The machine that a gdbserver runs on; not set for this computer.
		/// </summary>
		public class HostReference
		{
			public readonly RemoteHostSettings Host;

			public HostReference(RemoteHostSettings host)
			{
				Host = host;
			}
		}

		public CommandLineAction ResolveServerLauncher(HostReference host)
		{
			string gdbServer = string.IsNullOrEmpty(_Parameters?.GDBServerOverride) ? "gdbserver" : _Environment.ExpandVariables(_Parameters.GDBServerOverride);
			int port = _Parameters?.GDBServerPort ?? new GDBLaunchParametersNewInstance().GDBServerPort;
			return new CommandLineAction { Command = gdbServer, Arguments = ":" + port, RemoteHost = host?.Host };
		}
	}

	/// <summary>
	/// A deployed file as the deployment check of the project's debug settings lists it.
	/// </summary>
	public class DeployedItemSummary
	{
		public string ProjectName;
		public string Source;
		public string Destination;
		public RemoteDebugSubsystemSettings.DeploymentCondition Condition;
	}
}
