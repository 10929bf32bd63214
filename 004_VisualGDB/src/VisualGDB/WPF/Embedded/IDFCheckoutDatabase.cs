/*
 * Keeps the list of SDK checkouts (ESP-IDF, ESP-ADF, RTOS SDK) known to an Espressif toolchain and
 * picks one out of it. LoadCheckouts builds the list in one of two ways: from the SDK manager for
 * consolidated toolchains, or from the IDFCheckouts.xml file in the toolchain folder, which
 * deserializes into this class's public Checkouts list. TryLocateBestMatch then finds the entry
 * matching a saved checkout, trying an exact match first and a match on version and type second.
 * DetectSDKType classifies a checkout folder from its contents.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VisualGDB.WPF.Embedded
{
	public class IDFCheckoutDatabase
	{
		public  enum SDKType
		{
			Any,
			ESPIDF,
			ESPADF,
			RTOS_SDK,
		}

		/// <summary>
		/// Name of the XML file inside the toolchain folder that LoadCheckouts reads into this
		/// class for toolchains that are not consolidated.
		/// </summary>
		public const string DatabaseFileName = "IDFCheckouts.xml";

		/// <summary>
		/// Any, and any other value without its own case, is shown as the generic "SDK".
		/// </summary>
		public static string FormatSDKType(SDKType type)
		{
			switch (type)
			{
				case SDKType.ESPADF:
					return "ESP-ADF";
				case SDKType.ESPIDF:
					return "ESP-IDF";
				case SDKType.RTOS_SDK:
					return "RTOS SDK";
				default:
					return "SDK";
			}
		}
		
		public class IDFCheckout
        {
						public SDKType Type { get; set; } = SDKType.ESPIDF;

				public IDFCheckout()
				{ }

				public IDFCheckout(IDFCheckout another)
				{
					Version = another.Version;
					Subdirectory = another.Subdirectory;
					Type = another.Type;
				}

				public override string ToString() => Version + " in " + Subdirectory;
				/// <summary>
				/// Excluded from the XML, so checkouts loaded by LoadCheckouts start with it false.
				/// </summary>
				[XmlIgnore]
				public bool IsMissing { set; get; }
				public string Version { get; set; }
				public string Subdirectory { get; set; }
				public string LocationHint => Subdirectory;

				public string TypeHint => Type == SDKType.ESPADF ? "(ESP-ADF)" : null;

				public string UserFriendlyType => FormatSDKType(Type);

				public override bool Equals(object obj)
				{
					var another = obj as IDFCheckout;
					return another != null && Version == another.Version && Subdirectory == another.Subdirectory && Type == another.Type;
				}

				public override int GetHashCode()
				{
					int hashCode = -105785817;
					// Type takes part in both the hash and Equals.
					hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Version);
					hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Subdirectory);
					hashCode = hashCode * -1521134295 + EqualityComparer<SDKType>.Default.GetHashCode(Type);
					return hashCode;
				}

				/// <summary>
				/// Returns whether another checkout is a good match for this checkout. In relaxed mode the match is performed by SDK type and version strings only.
				/// </summary>
				/// <param name="anotherCheckout"></param>
				/// <param name="relaxedMatch"></param>
				/// <returns></returns>
				public bool MatchesCheckout(IDFCheckout anotherCheckout, bool relaxedMatch)
				{
					// Relaxed mode drops only the Subdirectory test, so a checkout of the same
					// version and type stored in another folder still matches.
					if (anotherCheckout == null)
						return false;
					else if (relaxedMatch)
						return Version == anotherCheckout.Version && Type == anotherCheckout.Type;
					else
						return Subdirectory == anotherCheckout.Subdirectory && Version == anotherCheckout.Version && Type == anotherCheckout.Type;
				}

				public bool IsCMakeCompatibleADF(EspressifToolchainInfo toolchainInfo)
				{
					// Same folder as VisualGDBUserDataDirectory: the consolidated checkout root if
					// there is one, else the toolchain folder.
					var toolchainDir = toolchainInfo.EspressifCheckoutDirectory ?? toolchainInfo.ToolchainDir;
					if (toolchainDir == null || Subdirectory == null)
						return false;

					// An ADF checkout counts as CMake-ready only if it ships
					// components\adf_utils\CMakeLists.txt below its own folder.
					if (!File.Exists(Path.Combine(toolchainDir, Subdirectory, "components\\adf_utils\\CMakeLists.txt")))
						return false;

					return true;
				}
        }

		public IDFCheckout TryLocateBestMatch(IDFCheckout checkout) => TryLocateBestMatch(Checkouts, checkout);

		public static IDFCheckout TryLocateBestMatch(IEnumerable<IDFCheckout> Checkouts, IDFCheckout checkout, bool returnFirstIfNoneFound = false)
		{
			// Exact matches win over relaxed ones: for a saved "v4.4 in esp-idf-a", an entry "v4.4
			// in esp-idf-b" is taken only if no entry has both that version and that folder. A
			// null checkout or null list gives null.
			var result = checkout == null || Checkouts == null ? null :
				Checkouts.FirstOrDefault(c => c.MatchesCheckout(checkout, false))
				?? Checkouts.FirstOrDefault(c => c.MatchesCheckout(checkout, true));

			// With returnFirstIfNoneFound set, falls back to the list's first entry, or to null
			// when the list is empty or null.
			if (result == null && returnFirstIfNoneFound)
				result = Checkouts?.FirstOrDefault();
			return result;
		}

		public static SDKType DetectSDKType(string dir)
		{
			// The esp8266 test runs first, so an RTOS SDK folder is never classed as ADF even if
			// its project.mk mentions ADF_PATH.
			if(Directory.Exists(Path.Combine(dir, "components\\esp8266")))
				return SDKType.RTOS_SDK;
			var idfMk = Path.Combine(dir, "project.mk");
			if (File.Exists(idfMk))
				if (File.ReadAllText(idfMk).Contains("ADF_PATH"))
					return SDKType.ESPADF;
			return SDKType.ESPIDF;
		}

		public static IDFCheckout[] LoadCheckouts(string toolchainDir, bool isConsolidated,SDKType typeFilter)
		{
			IDFCheckout[] result = null;
			if (isConsolidated)
			{
				try
				{
					var lst = new List<IDFCheckout>();
					var rel = AppHost.FrameworkCatalog.SdkManager;
					foreach (var k in rel.Checkouts)
					{
						// Each SDK manager checkout becomes an ESP-IDF entry whose Subdirectory is
						// its path relative to the checkout root and whose version is the
						// manager's description.
						var checkout = new IDFCheckout
						{
							Type = SDKType.ESPIDF,
							Subdirectory = PathUtil.GetRelativePath(rel.CheckoutRoot, k.DisplayName, PathUtil.PathSemanticsOptions.Normalize, PathSemanticsFlags.Default),
							Version = k.Description
						};

						if (k.IsAdf)
						{
							checkout.Type = SDKType.ESPADF;
							// ADF entries take their version from the folder name instead, and the
							// bare "esp-adf" folder is shown as "latest".
							checkout.Version = Path.GetFileName(k.DisplayName);
							if (checkout.Version == "esp-adf")
								checkout.Version = "latest";
						}
						lst.Add(checkout);
					}
					result = lst.ToArray();
				}
				catch
				{
				}
			}
			else if (toolchainDir != null)
			{
				try
				{
					var dbPath = Path.Combine(toolchainDir, DatabaseFileName);
					// A missing database file leaves result null, and so does any exception above,
					// because both catch blocks swallow it.
					if (File.Exists(dbPath))
						result = XmlTools.LoadObject<IDFCheckoutDatabase>(dbPath).Checkouts.ToArray();
				}
				catch
				{
				}
			}

			// Any skips filtering, so every SDK type is kept.
			if (typeFilter != SDKType.Any)
				result = result.ArrayWhere(c => c.Type == typeFilter);
			return result;
		}

		public List<IDFCheckout> Checkouts = new List<IDFCheckout>();

	}
}
