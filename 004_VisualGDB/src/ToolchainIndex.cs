/*
 * Scans an NDK's toolchains folder and indexes each toolchain directory by the ABIs and
 * architecture declared in its config.mk. The constructor fills three collections that the query
 * methods only read: ABI to directories, architecture to directories, and the directories that
 * declared either. Lists keep the order GetDirectories returned, and lookups treat the last entry
 * as the default. Failures are swallowed, either per toolchain or for the whole scan, leaving a
 * partial or empty index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

internal class ToolchainIndex
{
	/// <summary>
	/// Both patterns match a whole make assignment and capture everything after := from the first
	/// non-blank character on.
	/// </summary>
	private Regex abisRegex = new Regex("^TOOLCHAIN_ABIS[ \t]*:=[ \t]*([^ \t].*)$");

	private Regex archRegex = new Regex("^TOOLCHAIN_ARCH[ \t]*:=[ \t]*([^ \t].*)$");

	public IEnumerable<string> Abis => abiToolchains.Keys;

	private Dictionary<string, List<string>> abiToolchains = new Dictionary<string, List<string>>();

	private Dictionary<string, List<string>> archToolchains = new Dictionary<string, List<string>>();

	private List<string> toolchains = new List<string>();

	public IEnumerable<string> Toolchains => toolchains;

	public ToolchainIndex(string ndkPath)
	{
		try
		{
			string[] directories = Directory.GetDirectories(Path.Combine(ndkPath, "toolchains"));
			foreach (string toolchainDir in directories)
			{
				try
				{
					if (!Directory.Exists(toolchainDir + "\\prebuilt"))
					{
						continue;
					}
					bool found = false;
					string path = Path.Combine(toolchainDir, "config.mk");
					if (!File.Exists(path))
					{
						// When the toolchain folder has no config.mk of its own, the file with the
						// same folder name under build\core\toolchains is read instead.
						path = ndkPath + "\\build\\core\\toolchains\\" + Path.GetFileName(toolchainDir) + "\\config.mk";
					}
					string[] lines = File.ReadAllLines(path);
					foreach (string input in lines)
					{
						System.Text.RegularExpressions.Match match = abisRegex.Match(input);
						if (match.Success)
						{
							// A line such as TOOLCHAIN_ABIS := armeabi armeabi-v7a registers this
							// directory under both ABIs.
							string[] abis = match.Groups[1].ToString().Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
							foreach (string abi in abis)
							{
								AddToList(abiToolchains, abi, toolchainDir);
								found = true;
							}
						}
						else if ((match = archRegex.Match(input)).Success)
						{
							AddToList(archToolchains, match.Groups[1].ToString(), toolchainDir);
							found = true;
						}
					}
					if (found)
					{
						toolchains.Add(toolchainDir);
					}
				}
				catch
				{
				}
			}
		}
		catch
		{
		}
	}

	private static void AddToList(Dictionary<string, List<string>> dictionary, string key, string value)
	{
		if (dictionary.TryGetValue(key, out List<string> list))
		{
			list.Add(value);
		}
		else
		{
			dictionary[key] = new List<string> { value };
		}
	}

	/// <summary>
	/// Returns null for an unknown ABI. Otherwise it picks, in order: a directory whose name equals
	/// toolchainName ignoring case, then one that hintPath starts with after slashes become
	/// backslashes, then the last directory registered for the ABI.
	/// </summary>
	public string SelectToolchain(string abi, string toolchainName, string hintPath)
	{
		if (!abiToolchains.TryGetValue(abi, out List<string> value) || value.Count == 0)
		{
			return null;
		}
		if (!string.IsNullOrEmpty(toolchainName))
		{
			foreach (string item in value)
			{
				if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(item), toolchainName) == 0)
				{
					return item;
				}
			}
		}
		if (hintPath != null)
		{
			hintPath = hintPath.Replace('/', '\\');
			foreach (string item2 in value)
			{
				if (hintPath.StartsWith(item2, StringComparison.InvariantCultureIgnoreCase))
				{
					return item2;
				}
			}
		}
		return value[value.Count - 1];
	}

	public string GetArchToolchain(string arch)
	{
		if (!archToolchains.TryGetValue(arch, out List<string> value) || value.Count == 0)
		{
			return null;
		}
		return value[value.Count - 1];
	}

	public IEnumerable<string> GetAbiToolchains(string abi)
	{
		if (!abiToolchains.TryGetValue(abi, out List<string> value) || value.Count == 0)
		{
			return new string[0];
		}
		return value;
	}
}
