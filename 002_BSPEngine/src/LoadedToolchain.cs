using System.IO;
using System.Linq;

namespace BSPEngine
{
	/// <summary>
	/// A toolchain found on this computer: where it was found, and its definition.
	/// </summary>
	public class LoadedToolchain
	{
		public const string DefinitionFileName = "toolchain.xml";

		/// <summary>
		/// How the command templates refer to the toolchain's directory.
		/// </summary>
		public string DirectoryReferenceForCommandTemplates => "$(ToolchainDir)";

		public readonly ToolchainSource Source;
		public readonly Toolchain Toolchain;

		/// <summary>
		/// The toolchain was made up in memory (not read from a definition file), e.g. for a device
		/// whose toolchain is not installed.
		/// </summary>
		public readonly bool IsSynthetic;

		public LoadedToolchain(ToolchainSource source, Toolchain toolchain, bool isSynthetic)
		{
			Source = source;
			Toolchain = toolchain;
			IsSynthetic = isSynthetic;
		}

		public string Directory => Source?.Directory;

		/// <summary>
		/// Reads the definition file in the source's directory. A directory without one is loaded
		/// with a copy of the given definition (a known toolchain's), and without either it is no
		/// toolchain (null).
		/// </summary>
		public static LoadedToolchain Load(ToolchainSource source, Toolchain definition = null)
		{
			if (source?.Directory == null)
				return null;

			string file = Path.Combine(source.Directory, DefinitionFileName);
			Toolchain toolchain;
			if (File.Exists(file))
				toolchain = XmlTools.LoadObject<Toolchain>(file);
			else if (definition != null)
				toolchain = definition.ShallowClone();
			else
				return null;

			return new LoadedToolchain(source, toolchain, false);
		}

		/// <summary>
		/// The command-template path of one of the toolchain's programs, e.g.
		/// "$(ToolchainDir)\bin\arm-none-eabi-gcc.exe"; an explicit executable name replaces the
		/// prefix + tool name.
		/// </summary>
		public string MakeToolName(string tool, string explicitExecutable)
		{
			string fileName = explicitExecutable;
			if (string.IsNullOrEmpty(fileName))
				fileName = (Toolchain.Prefix ?? (string.IsNullOrEmpty(Toolchain.GNUTargetID) ? "" : Toolchain.GNUTargetID + "-")) + tool + Platform2.ExecutableExtension;
			if (string.IsNullOrEmpty(Toolchain.BinaryDirectory))
				return DirectoryReferenceForCommandTemplates + "\\" + fileName;
			return DirectoryReferenceForCommandTemplates + "\\" + Toolchain.BinaryDirectory + "\\" + fileName;
		}

		/// <summary>
		/// The directories that go before PATH when the toolchain's programs run (its binary
		/// directory), as command-template paths.
		/// </summary>
		public string[] GetAdditionalPath()
		{
			if (string.IsNullOrEmpty(Toolchain.BinaryDirectory))
				return new[] { DirectoryReferenceForCommandTemplates };
			return new[] { DirectoryReferenceForCommandTemplates + "\\" + Toolchain.BinaryDirectory };
		}

		LoadedBSP[] _BuiltInBSPs;

		/// <summary>
		/// The BSPs shipped inside the toolchain's directory (a subdirectory holding a BSP.xml, e.g.
		/// esp32-bsp), loaded for this toolchain on first use and kept.
		/// </summary>
		public LoadedBSP[] LoadBuiltInBSPs()
		{
			lock (this)
			{
				if (_BuiltInBSPs == null)
				{
					if (Directory == null || !System.IO.Directory.Exists(Directory))
						_BuiltInBSPs = new LoadedBSP[0];
					else
						_BuiltInBSPs = System.IO.Directory.GetDirectories(Directory)
							.Select(dir => LoadedBSP.Load(new BSPSummary(dir), this))
							.Where(bsp => bsp != null)
							.ToArray();
				}
				return _BuiltInBSPs;
			}
		}

		public override string ToString() => Toolchain + " in " + Directory;
	}
}
