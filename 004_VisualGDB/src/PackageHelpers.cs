/*
 * Sorts build tool items by whether they have an installed version. It also collects the install
 * paths of one client that no other SDK also has installed and that lie outside the path given by
 * that client's DisplayName.
 */
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

public static class PackageHelpers
{
	public static BuildToolItem[] FilterNotInstalled(BuildToolItem[] items)
	{
		return DataExtensions.ArrayWhere(items, r =>
		{
			// Only the first install entry decides. An item counts as not installed when that
			// entry exists and has no path, and items with no entries are dropped.
			IInstallable first = r.Installs?.FirstOrDefault();
			return first != null && first.InstallPath == null;
		});
	}

	public static IInstallable GetInstalledVersion(this BuildToolItem item)
	{
		return item?.Installs?.FirstOrDefault(f => f.InstallPath != null);
	}

	public static string[] GetObsoleteNames(IGuiServiceClient client, BuildCommand command)
	{
		// Keys are install paths compared case-insensitively. Items with no installed version
		// share the empty key, which is skipped below.
		var badRules = DataExtensions.ToOverridingDictionary<string, BuildToolItem>(client.GetItems(true), r => r.GetInstalledVersion()?.InstallPath ?? "", StringComparer.OrdinalIgnoreCase);
		foreach (IGuiServiceClient otherVersion in command.GetAllSDKs())
		{
			if (otherVersion.DisplayName != client.DisplayName)
			{
				foreach (BuildToolItem item in otherVersion.GetItems(true))
				{
					var installPath = item.GetInstalledVersion()?.InstallPath;
					if (installPath != null)
						badRules.Remove(installPath);
				}
			}
		}
		List<string> dirty = new List<string>();
		foreach (var rule in badRules)
		{
			if (rule.Key != "" && !PathUtil.IsSameOrContainedIn(rule.Key, client.DisplayName, PathSemanticsFlags.Default))
				dirty.Add(rule.Key);
		}

		return dirty.ToArray();
	}
}
