using System;
using System.IO;
using VisualTTY;

namespace SmarTTY.GUI
{
	/// <summary>
	/// The command line of the terminal program: "/ssh:&lt;connection&gt;" names the machine, either
	/// as a file of saved connection settings (as the SSH host store keeps them) or as
	/// [user@]host[:port]; "/host:&lt;host[:port]&gt;" puts another host name into those settings. With
	/// neither, the program asks for a connection.
	/// </summary>
	public class SmarTTYCommandLine
	{
		public const string Usage = "Usage: SmarTTY [/ssh:<connection settings file | [user@]host[:port]>] [/host:<host[:port]>]";

		public string Connection;
		public string Host;

		/// <summary>
		/// Switch names are not case-sensitive; anything else is an error.
		/// </summary>
		public static SmarTTYCommandLine Parse(string[] args)
		{
			var result = new SmarTTYCommandLine();
			foreach (var arg in args)
			{
				if (arg.StartsWith("/ssh:", StringComparison.OrdinalIgnoreCase))
					result.Connection = Unquote(arg.Substring(5));
				else if (arg.StartsWith("/host:", StringComparison.OrdinalIgnoreCase))
					result.Host = Unquote(arg.Substring(6));
				else
					throw new ArgumentException("Unknown argument: " + arg);
			}
			return result;
		}

		static string Unquote(string value)
		{
			value = value.Trim();
			if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
				value = value.Substring(1, value.Length - 2);
			return value.Length == 0 ? null : value;
		}

		/// <summary>
		/// The connection settings the command line asks for, or null when it names none. A
		/// user@host that the store holds comes with its saved settings (key, saved password).
		/// </summary>
		public SSHConnectionSettings ResolveSettings(SshSettingsStore store)
		{
			string target = Connection ?? Host;
			if (target == null)
				return null;
			SSHConnectionSettings settings;
			if (Connection != null && File.Exists(Connection))
			{
				settings = BSPEngine.XmlTools.LoadObject<SSHConnectionSettings>(Connection);
				settings.FileName = Path.GetFullPath(Connection);
			}
			else
			{
				string user = null, host = target;
				int at = target.IndexOf('@');
				if (at != -1)
				{
					user = target.Substring(0, at);
					host = target.Substring(at + 1);
				}
				if (host.Length == 0)
					throw new ArgumentException("No host name in " + target);
				settings = store?.FindSSHSettingsForHost(host, user) ?? new SSHConnectionSettings { HostName = host, UserName = user ?? Environment.UserName };
			}
			if (Host != null && Connection != null)
			{
				// The saved connection stays as it is; the one used here goes to the other host.
				settings = settings.ShallowClone();
				settings.FileName = null;
				settings.HostName = Host;
			}
			return settings;
		}
	}
}
