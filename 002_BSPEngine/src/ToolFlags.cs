using System;
using System.Collections.Generic;
using System.Linq;

namespace BSPEngine
{
	/// <summary>
	/// The compiler and linker settings of a device, a toolchain, a template or a configuration, as
	/// a BSP or a project file stores them. COMMONFLAGS go to the compiler and the linker alike
	/// (the device-specific options such as -mcpu); CFLAGS, CXXFLAGS and ASFLAGS to the compiler for
	/// one language; LDFLAGS to the linker.
	/// </summary>
	public class ToolFlags
	{
		public string[] PreprocessorMacros;
		public string[] IncludeDirectories;
		public string[] AdditionalLibraryDirectories;
		public string[] AdditionalLibraries;
		public string[] AdditionalLinkerInputs;
		public string[] AdditionalFrameworks;
		public string[] LinuxPackages;

		public string CFLAGS;
		public string CXXFLAGS;
		public string ASFLAGS;
		public string LDFLAGS;
		public string COMMONFLAGS;
		public string LinkerScript;

		/// <summary>
		/// The parts of the linker command line that <see cref="GetEffectiveLDFLAGS"/> can include.
		/// </summary>
		[Flags]
		public enum LDFlagComponent
		{
			None = 0,
			DeviceSpecificSettings = 1,
			LinkerFlags = 2,
			LinkerScript = 4,
			Libraries = 8,
			All = DeviceSpecificSettings | LinkerFlags | LinkerScript | Libraries,
		}

		/// <summary>
		/// Flags that set nothing; what new configurations start from.
		/// </summary>
		public static ToolFlags Default => new ToolFlags();

		/// <summary>
		/// A new object with this object's settings followed by those of <paramref name="other"/>:
		/// lists and flag strings are joined, a linker script of <paramref name="other"/> replaces
		/// this one's. Merge(null) makes a copy.
		/// </summary>
		public ToolFlags Merge(ToolFlags other)
		{
			return new ToolFlags
			{
				PreprocessorMacros = Join(PreprocessorMacros, other?.PreprocessorMacros),
				IncludeDirectories = Join(IncludeDirectories, other?.IncludeDirectories),
				AdditionalLibraryDirectories = Join(AdditionalLibraryDirectories, other?.AdditionalLibraryDirectories),
				AdditionalLibraries = Join(AdditionalLibraries, other?.AdditionalLibraries),
				AdditionalLinkerInputs = Join(AdditionalLinkerInputs, other?.AdditionalLinkerInputs),
				AdditionalFrameworks = Join(AdditionalFrameworks, other?.AdditionalFrameworks),
				LinuxPackages = Join(LinuxPackages, other?.LinuxPackages),
				CFLAGS = Join(CFLAGS, other?.CFLAGS),
				CXXFLAGS = Join(CXXFLAGS, other?.CXXFLAGS),
				ASFLAGS = Join(ASFLAGS, other?.ASFLAGS),
				LDFLAGS = Join(LDFLAGS, other?.LDFLAGS),
				COMMONFLAGS = Join(COMMONFLAGS, other?.COMMONFLAGS),
				LinkerScript = other?.LinkerScript ?? LinkerScript,
			};
		}

		static string[] Join(string[] first, string[] second)
		{
			if (first == null)
				return second?.ToArray();
			if (second == null)
				return first.ToArray();
			return first.Concat(second).ToArray();
		}

		static string Join(params string[] parts)
		{
			var nonEmpty = parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToArray();
			return nonEmpty.Length == 0 ? null : string.Join(" ", nonEmpty);
		}

		static string Quote(string arg) => arg.Contains(" ") && !arg.StartsWith("\"") ? "\"" + arg + "\"" : arg;

		/// <summary>
		/// COMMONFLAGS and CFLAGS; with <paramref name="includeDirectoriesAndMacros"/> also -I and -D
		/// for the include directories and preprocessor macros.
		/// </summary>
		public string GetEffectiveCFLAGS(bool includeDirectoriesAndMacros) => GetEffectiveFlags(CFLAGS, includeDirectoriesAndMacros);

		public string GetEffectiveCXXFLAGS(bool includeDirectoriesAndMacros) => GetEffectiveFlags(CXXFLAGS, includeDirectoriesAndMacros);

		public string EffectiveCFLAGS => GetEffectiveCFLAGS(false);
		public string EffectiveCXXFLAGS => GetEffectiveCXXFLAGS(false);

		string GetEffectiveFlags(string languageFlags, bool includeDirectoriesAndMacros)
		{
			var parts = new List<string> { COMMONFLAGS, languageFlags };
			if (includeDirectoriesAndMacros)
			{
				foreach (var dir in IncludeDirectories ?? new string[0])
					parts.Add("-I" + Quote(dir));
				foreach (var macro in PreprocessorMacros ?? new string[0])
					parts.Add("-D" + Quote(macro));
			}
			return Join(parts.ToArray()) ?? "";
		}

		/// <summary>
		/// The linker's arguments: the device-specific COMMONFLAGS, LDFLAGS, -T for the linker
		/// script, and the library directories (-L), libraries (-l, or the file itself when a path
		/// or an archive is given) and further inputs, as <paramref name="components"/> selects.
		/// </summary>
		public string GetEffectiveLDFLAGS(LDFlagComponent components)
		{
			var parts = new List<string>();
			if ((components & LDFlagComponent.DeviceSpecificSettings) != 0)
				parts.Add(COMMONFLAGS);
			if ((components & LDFlagComponent.LinkerFlags) != 0)
				parts.Add(LDFLAGS);
			if ((components & LDFlagComponent.LinkerScript) != 0 && !string.IsNullOrEmpty(LinkerScript))
				parts.Add("-T" + Quote(LinkerScript));
			if ((components & LDFlagComponent.Libraries) != 0)
			{
				foreach (var dir in AdditionalLibraryDirectories ?? new string[0])
					parts.Add("-L" + Quote(dir));
				foreach (var lib in AdditionalLibraries ?? new string[0])
				{
					bool isFile = lib.StartsWith("-") || lib.Contains("/") || lib.Contains("\\") || lib.EndsWith(".a") || lib.EndsWith(".o");
					parts.Add(isFile ? Quote(lib) : "-l" + lib);
				}
				foreach (var input in AdditionalLinkerInputs ?? new string[0])
					parts.Add(Quote(input));
			}
			return Join(parts.ToArray()) ?? "";
		}

		public string EffectiveLDFLAGS => GetEffectiveLDFLAGS(LDFlagComponent.All);
	}
}
