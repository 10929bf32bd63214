/*
 * Keeps the IDE's fonts-and-colors cache consistent with the colorable items of the given language
 * services. ResetFontCache gathers those items and clears the cache when the themed keyword color
 * differs from the value stored in the registry. It then checks each item in the version-dependent
 * category and clears again while any item is missing, up to three times. The category choice,
 * storage opening and cache clearing are shared helpers, and GetColorableItem reads one item
 * through the same storage. A log is collected throughout and written to diagnostics unless a
 * check finds nothing missing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using MeldeTia.Tools;
using Dravidor.GUI.WPF;
using VisualGDB.VSPackage;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

internal class FontColorCacheResetter
{
	/// <summary>
	/// Categories are opened read-only with defaults loaded; both lookups use these flags.
	/// </summary>
	private const uint StorageFlags = (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS);

	/// <summary>
	/// Takes the text before the first dot, so "17.0" gives 17; null, empty or non-numeric text
	/// gives 0, since TryParse leaves 0 on failure.
	/// </summary>
	private static int ParseMajorVersion(string version)
	{
		int result = 0;
		if (string.IsNullOrEmpty(version))
			return result;

		int dot = version.IndexOf('.');
		if (dot >= 0)
			version = version.Substring(0, dot);

		int.TryParse(version, out result);
		return result;
	}

	/// <summary>
	/// Major version 11 or above selects the first category GUID. Anything lower, including an
	/// unparsable version read as 0, selects the second.
	/// </summary>
	private static Guid GetFontsAndColorsCategory(EnvDTE.DTE dte)
	{
		if (ParseMajorVersion(dte.Version) >= 11)
			return new Guid("{E0187991-B458-4F7E-8CA9-42C9A573B56C}");
		return new Guid("{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}");
	}

	/// <summary>
	/// Returns the stored item, or the default value when the storage service is missing, the
	/// category will not open, the lookup fails or anything throws.
	/// </summary>
	public static ColorableItemInfo GetColorableItem(EnvDTE.DTE dte, VisualGDBPackageCommon package, string itemName)
	{
		try
		{
			Guid category = GetFontsAndColorsCategory(dte);
			var storage = package.GetService<IVsFontAndColorStorage, IVsFontAndColorStorage>();
			if (storage != null && storage.OpenCategory(ref category, StorageFlags) == VSConstants.S_OK)
			{
				try
				{
					var items = new ColorableItemInfo[1];
					if (ErrorHandler.Succeeded(storage.GetItem(itemName, items)))
						return items[0];
				}
				finally
				{
					// Runs only after a successful OpenCategory, pairing each open with one close.
					storage.CloseCategory();
				}
			}
		}
		catch
		{
		}

		return default(ColorableItemInfo);
	}

	/// <summary>
	/// Returns true when at least one item's GetItem call fails. A null item list, missing storage
	/// or a category that will not open all report nothing missing.
	/// </summary>
	private static bool FindMissingItems(EnvDTE.DTE dte, VisualGDBPackageCommon package, IEnumerable<ColorableItem2> items, List<string> log, List<string> missingItems)
	{
		int missingCount = 0;
		if (items != null)
		{
			Guid category = GetFontsAndColorsCategory(dte);
			log?.Add("Opening cache category: " + category + ", vsver=" + dte.Version);

			var storage = package.GetService<IVsFontAndColorStorage, IVsFontAndColorStorage>();
			if (storage != null && storage.OpenCategory(ref category, StorageFlags) == VSConstants.S_OK)
			{
				log?.Add("Category opened");
				try
				{
					var info = new ColorableItemInfo[1];
					foreach (var item in items)
					{
						int result = storage.GetItem(item.DisplayName, info);
						log?.Add(string.Format("Checking {0}: code 0x{1:x}", item.DisplayName, result));
						if (ErrorHandler.Failed(result))
						{
							missingCount++;
							missingItems.Add(item.DisplayName);
						}
					}
				}
				finally
				{
					storage.CloseCategory();
				}
			}
		}

		return missingCount > 0;
	}

	private static void ClearCache(EnvDTE.DTE dte, VisualGDBPackageCommon package, List<string> log)
	{
		Guid category = GetFontsAndColorsCategory(dte);
		Guid interfaceGuid = typeof(IVsFontAndColorCacheManager).GUID;
		Guid serviceGuid = typeof(SVsFontAndColorCacheManager).GUID;

		var provider = package.GetService<IOleServiceProvider, IOleServiceProvider>();
		IntPtr manager;
		// QueryService hands back a raw interface pointer that holds a reference, which the
		// finally block releases after the call.
		if (provider != null && provider.QueryService(ref serviceGuid, ref interfaceGuid, out manager) == VSConstants.S_OK && manager != IntPtr.Zero)
		{
			try
			{
				int result = ((IVsFontAndColorCacheManager)Marshal.GetObjectForIUnknown(manager)).ClearCache(ref category);
				log?.Add(string.Format("Cleared {0} category: code 0x{1:x}, VS version = {2}", category, result, dte.Version));
				// Throws after logging, so a failed clear sends ResetFontCache into its error
				// path.
				ErrorHandler.ThrowOnFailure(result);
			}
			finally
			{
				Marshal.Release(manager);
			}
		}
		else
			throw new Exception("Cannot retrieve fonts and colors cache manager");
	}

	public static void ResetFontCache(EnvDTE.DTE dte, VisualGDBPackageCommon package, params IServiceHost[] hosts)
	{
		List<string> log = new List<string>();
		try
		{
			List<ColorableItem2> items = new List<ColorableItem2>();
			// Records whether any host contributed colorable items; the keyword-color check runs
			// only in that case.
			IServiceHost lastHost = null;
			log.Add("Building a list of language services...");

			foreach (var host in hosts)
			{
				if (host != null && host.Configuration2 != null && host.Configuration2.ColorableItems != null)
				{
					log.Add("    Found language service: " + host.Configuration2.Name);
					items.AddRange(host.Configuration2.ColorableItems);
					lastHost = host;
				}
			}

			RegistryKey key = AppHost.OpenRegistryKey(true);
			if (lastHost != null && key != null)
			{
				try
				{
					// This is the ARGB int stored by the last reset. A missing or non-int value
					// counts as changed and forces one clear.
					object lastKnownColor = key.GetValue("LastKnownThemedKeywordColor");
					// Reads the themed keyword color from the same category GUID that versions 11
					// and later use.
					var keywordColor = package.FontsAndColorsReader.GetWpfThemedColor(new Guid("{e0187991-b458-4f7e-8ca9-42c9a573b56c}"), "Keyword", false);
					int keywordArgb = WPFTools.ToWinformsColor(keywordColor, null).ToArgb();

					if (!(lastKnownColor is int) || (int)lastKnownColor != keywordArgb)
					{
						log.Add("Keyword color changed since last start. Resetting fonts/colors cache...");
						ClearCache(dte, package, log);
						// The value is stored only after a successful clear, so a clear that
						// throws is tried again on the next start.
						key.SetValue("LastKnownThemedKeywordColor", keywordArgb);
					}
					else
						log.Add("Keyword color matches the records. No cache reset required.");
				}
				catch (Exception ex)
				{
					log.Add("Exception wil trying to check last known keyword color:" + ex.Message);
				}
			}

			// Each pass checks the items and clears the cache if any are missing. For example, if
			// items are missing on the first check and present on the second, the method returns
			// after one clear. After three clears the loop ends without a final check and the
			// warning is logged.
			for (int attempt = 0; attempt < 3; attempt++)
			{
				log.Add("Checking availability of cache items for known colors...");
				if (!FindMissingItems(dte, package, items, log, new List<string>()))
				{
					// Dropping the log leaves the finally block with no collected lines to write
					// after a successful check.
					log = null;
					return;
				}

				ClearCache(dte, package, log);
			}

			Diagnostics2.Log.Warning("Fonts/colors cache inconsistency detected. Full Log:\r\n" + string.Join("\r\n", log));
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to reset fonts and colors cache");
		}
		finally
		{
			foreach (string line in DataExtensions.EnsureNotNull(log))
				Diagnostics2.Log.Info(line);
		}
	}
}
