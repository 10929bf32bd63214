using System;

/// <summary>
/// Puts build variables back into paths that the user picked (the reverse of ExpandVariables).
/// </summary>
public static class BuildEnvironmentExtensions
{
	/// <summary>
	/// Rewrites a path that equals, or lies under, the value of one of the named variables as
	/// $(Name) followed by the rest of the path; the first name (in the given order) whose value
	/// matches wins, with case ignored. Returns null when no variable matches. Example: with
	/// ProjectDir = "C:\Proj", "C:\Proj\src\a.c" becomes "$(ProjectDir)\src\a.c".
	/// </summary>
	public static string SubstituteVariables(this BuildEnvironment env, string path, string[] variableNames)
	{
		if (string.IsNullOrEmpty(path) || variableNames == null)
			return null;
		foreach (var name in variableNames)
		{
			if (string.IsNullOrEmpty(name))
				continue;
			var value = env.ExpandVariables("$(" + name + ")");
			if (string.IsNullOrEmpty(value) || value.Contains("$("))
				continue;
			value = value.TrimEnd('\\', '/');
			if (value == "" || !path.StartsWith(value, StringComparison.InvariantCultureIgnoreCase))
				continue;
			if (path.Length == value.Length || path[value.Length] == '\\' || path[value.Length] == '/')
				return "$(" + name + ")" + path.Substring(value.Length);
		}
		return null;
	}

	/// <summary>
	/// The host with the variables in its host and user names expanded (a sysroot's host may be
	/// given through the project's variables); null stays null.
	/// </summary>
	public static ZalmeZa.Commands.RemoteHostSettings ExpandVariables(this BuildEnvironment env, ZalmeZa.Commands.RemoteHostSettings host)
	{
		if (host == null)
			return null;
		return new ZalmeZa.Commands.RemoteHostSettings { HostName = host.HostName == null ? null : env.ExpandVariables(host.HostName), UserName = host.UserName == null ? null : env.ExpandVariables(host.UserName), Transport = host.Transport };
	}

	/// <summary>
	/// A copy of the environment with the variables in its values expanded (a launch passes the
	/// user's environment of the program with the project's variables in it); null stays null.
	/// </summary>
	public static ZalmeZa.Commands.ModifiedEnvirionment ExpandVariables(this BuildEnvironment env, ZalmeZa.Commands.ModifiedEnvirionment environment)
	{
		if (environment == null)
			return null;
		var result = environment.Clone();
		foreach (var record in result.Records)
			record.Value = env.ExpandVariables(record.Value);
		return result;
	}
}
