/*
 * Finds Vagrant virtual machines and turns one into SSH connection settings. The machine list is
 * read from Vagrant's JSON machine index and cached for five seconds, so repeated lookups by
 * FindMachine do not reparse the file. Work on machines runs the vagrant executable through
 * ProcessRunner ("init", "up", "ssh-config"), and a null output is treated as failure.
 * CreateConnectionSettings parses the ssh-config output into host/port, user and either a password
 * or a key file, starting the machine first if no matching host block is printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.FileFormats;
using System.IO;
using Dravidor.GUI.Portable.Legacy;
using System.Windows;
using ManagedLibSSH2.Connections;
using VisualTTY;
using AuthType = VisualTTY.AuthType;
using ZalmeZa.Commands;

class VagrantHelper
{
	/// <summary>
	/// The two entries correspond to the two steps of InitializeVagrantBox: creating the
	/// Vagrantfile and running "vagrant up".
	/// </summary>
	public static readonly string[] ProgressStages = new string[] { "Initializing box", "Starting box" };

	/// <summary>
	/// Holds one result of Load together with the time it was taken; Machines is null when that
	/// load failed.
	/// </summary>
	private class MachineListCache
	{
		public readonly MachineInfo[] Machines;
		readonly DateTime LoadTime = DateTime.Now;
		public MachineListCache(MachineInfo[] machines) { Machines = machines; }
		public bool IsExpired { get { return (DateTime.Now - LoadTime).TotalSeconds > 5; } }
	}

	static MachineListCache Cache;

	public struct MachineInfo
	{
		public string Id;
		public string VagrantfilePath;
		public string Provider;
		public string Name;
		public string BoxName;
		public string State;

		public bool IsValid { get { return Id != null && VagrantfilePath != null; } }
		public override string ToString()
		{
			return (BoxName ?? Id) + " in " + VagrantfilePath;
		}
	}

	/// <summary>
	/// Returns an empty array when the index file is absent. Entries that are not JSON objects, or
	/// that lack their key or "vagrantfile_path", are skipped.
	/// </summary>
	static MachineInfo[] Load()
	{
		// VAGRANT_HOME takes priority; otherwise the index is looked up under .vagrant.d in the
		// user's home directory.
		string indexFile = (Environment.GetEnvironmentVariable("VAGRANT_HOME") ?? Environment.ExpandEnvironmentVariables(@"%HOMEDRIVE%%HOMEPATH%\.vagrant.d")) + @"\data\machine-index\index";
		Diagnostics2.Log.Info("Loading machine index from " + indexFile + "...");
		List<MachineInfo> machines = new List<MachineInfo>();
		if (!File.Exists(indexFile))
			return machines.ToArray();
		JSONObject.Dictionary root = JsonReader.ParseDocument(File.ReadAllText(indexFile)) as JSONObject.Dictionary, machineList = root?.TryLookupValue("machines") as JSONObject.Dictionary;
		if(machineList != null)
			foreach(var kv in machineList.Contents)
			{
				if (!(kv.Value is JSONObject.Dictionary entry))
					continue;
				JSONObject.Dictionary box = (entry.TryLookupValue("extra_data") as JSONObject.Dictionary)?.TryLookupValue("box") as JSONObject.Dictionary;
				MachineInfo vm = new MachineInfo
				{
					Id = kv.Key,
					VagrantfilePath = (entry.TryLookupValue("vagrantfile_path") as JSONObject.String)?.Value,
					Name = (entry.TryLookupValue("name") as JSONObject.String)?.Value,
					Provider = (entry.TryLookupValue("provider") as JSONObject.String)?.Value,
					State = (entry.TryLookupValue("state") as JSONObject.String)?.Value,
					BoxName = (box?.TryLookupValue("name") as JSONObject.String)?.Value,
				};

				if (vm.IsValid)
					machines.Add(vm);
			}
		else
			Diagnostics2.Log.Info("Missing 'machines' element in machine index file");

		return machines.ToArray();
	}

	/// <summary>
	/// Creates or reuses a Vagrantfile in location and then brings the box up. If it is not
	/// confirmed that an existing Vagrantfile may be reused, the method throws
	/// OperationCanceledException.
	/// </summary>
	public static void InitializeVagrantBox(string boxName, string location, IItemizedProgressReporter progress)
	{
		string vagrant = FindVagrantExecutable();

		if(File.Exists(Path.Combine(location, "Vagrantfile"))) //otherwise vagrant init will ask stupid questions and fail
		{
			if (!Dialogs2.AskForConfirmationOrSwitchToUnattendedMode("Vagrantfile already exists in " + location + ". Reuse it?"))
				throw new OperationCanceledException();

			progress?.SkipCurrentTask();
		}
		else
		{
			var output = ProcessRunner.RunAndReturnOutput(progress, vagrant, "init " + boxName, location, null);
			if (output == null)
				throw new Exception("Failed to initialize VM");

			progress?.ReportTaskCompletion(true);
		}

		string[] output2 = null;
		// "vagrant up" is attempted at most twice, and the method throws only if both attempts
		// return null.
		for (int i = 0; i < 2; i++)
		{
			output2 = ProcessRunner.RunAndReturnOutput(progress, vagrant, "up", location, null);
			if (output2 != null)
				break;
		}

		if (output2 == null)
			throw new Exception("Failed to start VM");
	}

	/// <summary>
	/// The cache is copied to a local first, so the expiry check and the returned array come from
	/// the same instance even if another call replaces Cache in between.
	/// </summary>
	public static MachineInfo[] GetMachines()
	{
		var cache = Cache;
		if (cache?.IsExpired == false)
			return cache.Machines;
		try
		{
			var result = Load();
			Cache = new MachineListCache(result);
			return result;
		}
		catch(Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to load vagrant VM list");
			// A failed load is also cached, so for the next five seconds callers get null without
			// retrying; FindMachine turns that null into an empty list.
			Cache = new MachineListCache(null);
			return null;
		}
	}

	public static string FindVagrantExecutable()
	{
		var loc = AppHost.ActionRunner.Settings.Common.Tools.VagrantLocation;
		if (!string.IsNullOrEmpty(loc))
			if (File.Exists(loc))
				return loc;

		// Falls back to the first PATH directory that contains vagrant.exe when the configured
		// location is empty or does not exist.
		if (true != TryLocateVagrantViaPath(out loc))
			throw new Exception("Cannot find vagrant.exe in PATH directories. Please specify its path manually via Tools->Options->VisualGDB");

		return loc;
	}

	private static bool TryLocateVagrantViaPath(out string pathToVagrant) 
	{
		foreach (var dir in(Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
		{
			var path = Path.Combine(dir, "vagrant.exe");
			if (File.Exists(path))
			{
				pathToVagrant = path;
				return true;
			}
		}

		pathToVagrant = default;
		return false;
	}

	class SshHostConfig
	{
		public string Host;
		public Dictionary<string, string> Options = new Dictionary<string, string>();
	}

	/// <summary>
	/// Parses "vagrant ssh-config" output. A "Host name" line opens a new block, and each following
	/// line indented by two spaces is split at a space, so "  Port 2222" stores Port = "2222".
	/// </summary>
	static SshHostConfig[] GetSSHConfig(string vagrantLocation, MachineInfo vm, IItemizedProgressReporter progress)
	{
		var output = ProcessRunner.RunAndReturnOutput(progress, vagrantLocation, "ssh-config " + vm.Name, vm.VagrantfilePath, null);
		var targets = new List<SshHostConfig> { };

		SshHostConfig currentTarget = null;

		if (output != null)
			foreach (var line in output)
				if (line.StartsWith("Host "))
					targets.Add(currentTarget = new SshHostConfig { Host = line.Substring(4).Trim() });
				else if (line.StartsWith("  "))
				{
					var kv = KeyValueSplitter.SplitAtNearestSeparator(line.Trim(), ' ', null, null);
					if (kv.Key != null && kv.Value != null)
						currentTarget.Options[kv.Key.Trim()] = kv.Value.Trim();
				}

		return targets.ToArray();
	}

	/// <summary>
	/// Prefers a match on the machine ID. Otherwise location is rewritten with forward slashes
	/// (e.g. C:\vm\box becomes C:/vm/box) and compared exactly with VagrantfilePath.
	/// </summary>
	public static MachineInfo FindMachine(string id, string location)
	{
		MachineInfo[] machines = GetMachines() ?? new MachineInfo[0];
		foreach (var m in machines)
			if (m.Id == id)
				return m;

		var normLoc = location?.Replace('\\', '/');

		foreach (var m in machines)
			if (m.VagrantfilePath == normLoc)
				return m;

		throw new Exception("Cannot find a Vagrant VM with ID " + id + " or located in " + location);
	}

	public static void RunVagrantCommand(MachineInfo vm, string cmd, IItemizedProgressReporter progress)
	{
		var vagrantLocation = FindVagrantExecutable();
		if (ProcessRunner.RunAndReturnOutput(progress, vagrantLocation, cmd + " " + vm.Name, vm.VagrantfilePath, null) == null)
			throw new Exception("vagrant " + cmd + " exited with an error");
	}

	/// <summary>
	/// Looks for the ssh-config block whose Host equals vm.Name. If there is none, it runs "vagrant
	/// up" for that machine, using the environment string from settings when one is set, and then
	/// reads ssh-config again.
	/// </summary>
	public static SSHConnectionSettings CreateConnectionSettings(MachineInfo vm, IItemizedProgressReporter progress)
	{
		var vagrantLocation = FindVagrantExecutable();
		var sshConfig = GetSSHConfig(vagrantLocation, vm, progress).FirstOrDefault(cfg => cfg.Host == vm.Name);

		if (sshConfig == null)
		{
			var env = string.IsNullOrEmpty(AppHost.ActionRunner.Settings.Common.Tools.VagrantEnvironment) ? null : ModifiedEnvirionment.FromSingleString(AppHost.ActionRunner.Settings.Common.Tools.VagrantEnvironment);
			if (ProcessRunner.RunAndReturnOutput(progress, vagrantLocation, "up " + vm.Name, vm.VagrantfilePath, env) == null)
				throw new Exception("Failed to start the " + vm.ToString() + " VM");

			sshConfig = GetSSHConfig(vagrantLocation, vm, progress).FirstOrDefault(cfg => cfg.Host == vm.Name);
			if (sshConfig == null)
				throw new Exception("Failed to parse the output of vagrant ssh-config");
		}

		var result = new SSHConnectionSettings { BypassHostKeyCheck = true };
		if (!sshConfig.Options.TryGetValue("HostName", out var tmp))
			throw new Exception("Cannot determine host name for the " + vm.ToString() + " VM");
		result.HostName = tmp;

		if (!sshConfig.Options.TryGetValue("Port", out tmp))
			throw new Exception("Cannot determine port for the " + vm.ToString() + " VM");

		result.HostName = result.HostName + ":" + tmp;

		if (!sshConfig.Options.TryGetValue("User", out tmp))
			throw new Exception("Cannot determine user name for the " + vm.ToString() + " VM");
		result.UserName = tmp;

		// Password authentication is used only when the value is exactly "yes"; the password is
		// stored encrypted with DPAPI for the current user, and otherwise a key file must be given
		// and exist.
		if (sshConfig.Options.TryGetValue("PasswordAuthentication", out tmp) && tmp == "yes")
		{
			result.AuthenticationType = AuthType.Password;
			if (!sshConfig.Options.TryGetValue("Password", out tmp))
				throw new Exception("Cannot determine password for the " + vm.ToString() + " VM");
			result.EncryptedSavedPassword = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(tmp), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
		}
		else
		{
			if (!sshConfig.Options.TryGetValue("IdentityFile", out tmp))
				throw new Exception("Cannot determine identity file for " + vm.ToString() + " VM");
			// A quoted IdentityFile value is unquoted first, so that the existence check below
			// sees a plain path.
			if (tmp.StartsWith("\""))
				tmp = KeyValueSplitter.Unquote(tmp);

			result.AuthenticationType = AuthType.OpenSSHKey;
			result.ExplicitKeyFile = tmp;

			if (!File.Exists(result.ExplicitKeyFile))
				throw new Exception("Private key file (" + result.ExplicitKeyFile + ") does not exist");
		}
		return result;

	}

	/// <summary>
	/// With suspendOnly, the settings are built directly and only a console line is written;
	/// otherwise the work runs through RunItemized with a single progress stage.
	/// </summary>
	public static SSHConnectionSettings GetConnectionSettings(string vmId, string vmLocation, bool suspendOnly)
	{
		var vm = FindMachine(vmId, vmLocation);
		if (suspendOnly)
		{
			Console.WriteLine($"Preparing Vagrant machine '{vm}'...");
			return CreateConnectionSettings(vm, null);
		}
		else
			return AppHost.ActionRunner.RunItemized<SSHConnectionSettings>(progress => CreateConnectionSettings(vm, progress), "Preparing a Vagrant machine", default(ErrorHandler), new string[] { "Preparing a Vagrant machine" });
	}
}
