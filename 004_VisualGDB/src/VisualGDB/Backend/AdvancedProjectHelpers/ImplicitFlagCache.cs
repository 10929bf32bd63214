/*
 * Holds implicit compiler specs fetched for one toolchain. The constructor resolves the GCC and
 * G++ paths, copies each argument-key/spec pair into an Entry array and stores the toolchain key
 * beside them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using ZalmeZa;
using ZalmeZa.Commands;
using EnvDTE80;
using BSPEngine;
using VisualGDBProjectHelpers;
using System.Windows.Forms;
using VisualGDBExtensibility;
using VSLangProj;
using VSLangProj80;
using System.Collections;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.NewToolchainEngine;
using CppProjectEngine.Reconstructed;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	public class ImplicitFlagCache
	{
		public string GCC;
		public string GXX;

		public BSPEngine.ToolchainKey Toolchain;
		public Entry[] CachedFlags;

		public struct GCCArgumentsKey
		{
			public bool IsCXX;
			public string Arguments;
			public string ToolchainOverride;

			/// <summary>
			/// Quotes the arguments and appends markers. For example, Arguments "-O2" with IsCXX
			/// true and ToolchainOverride "x" gives '-O2' [C++] [tc=x].
			/// </summary>
			public override string ToString()
			{
				string ret = "'" + Arguments + "'";
				if (IsCXX)
					ret += " [C++]";
				if (ToolchainOverride != null)
					ret += " [tc=" + ToolchainOverride + "]";
				return ret;
			}
		}

		public struct Entry
		{
			public GCCArgumentsKey Key;
			public RawGCCSpecs Specs;		//This should be null if the request has failed
		}

		public ImplicitFlagCache()
		{
		}

		public ImplicitFlagCache(ToolchainInfo toolchain, IEnumerable<KeyValuePair<GCCArgumentsKey, RawGCCSpecs>> fetchedSpecDict, ToolchainKey toolchainKey)
		{
			// A null toolchain leaves GCC and GXX null, but fetchedSpecDict itself must not be
			// null because Select is called on it directly.
			GCC = toolchain?.GetToolPath(KnownToolchainTool.GCC, false);
			GXX = toolchain?.GetToolPath(KnownToolchainTool.GXX, false);
			// Pairs with a null spec are copied unchanged, so failed requests stay recorded in the
			// cache.
			CachedFlags = fetchedSpecDict.Select(kv => new Entry() { Key = kv.Key, Specs = kv.Value }).ToArray();
			Toolchain = toolchainKey;
		}
	}
}
