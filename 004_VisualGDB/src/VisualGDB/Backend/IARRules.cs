using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VisualGDB.Backend
{
	/// <summary>
	/// How the IAR compilers are driven (IAR.xml): the arguments that make them dump their macros,
	/// and per target family the include directories they imply and the FPU names they use.
	/// </summary>
	public class IARRules
	{
		public string MacroDumpingCommand;
		public Ruleset[] Rulesets;

		public class Ruleset
		{
			/// <summary>
			/// The subdirectory of the IAR installation that holds this target family (such as
			/// "arm"); null for rules that apply to any installation.
			/// </summary>
			public string ToolchainSubdirectory;
			/// <summary>
			/// Relative to the toolchain location.
			/// </summary>
			public string[] ImplicitIncludeDirs;
			public FPUSubstitutionRule[] FPUSubstitutionRules;
		}

		public class FPUSubstitutionRule
		{
			/// <summary>
			/// The FPU as a device package defines it.
			/// </summary>
			public string DefinedValue;
			/// <summary>
			/// The FPU as the compiler expects it.
			/// </summary>
			public string UsedValue;
		}

		/// <summary>
		/// The rulesets of the installation at toolchainPath; with specificOnly, only those of the
		/// target families that the installation holds (not the general ones).
		/// </summary>
		public IEnumerable<Ruleset> LookupRulesets(string toolchainPath, bool specificOnly)
		{
			foreach (var set in Rulesets ?? new Ruleset[0])
			{
				if (set.ToolchainSubdirectory == null)
				{
					if (!specificOnly)
						yield return set;
				}
				else if (toolchainPath != null && Directory.Exists(Path.Combine(toolchainPath, set.ToolchainSubdirectory)))
					yield return set;
			}
		}
	}
}
