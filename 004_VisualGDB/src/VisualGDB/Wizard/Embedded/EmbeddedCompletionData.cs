using System.Collections.Generic;
using BSPEngine;
using VisualGDB.TestEngine;
using PreprocessorMacro = Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry.PreprocessorMacro;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// What the classic embedded wizard gathers for code completion when it finishes: the
	/// include directories and macros of the chosen frameworks, BSP conditional flags and test
	/// platform, with the BSP variables they were expanded with.
	/// </summary>
	public class EmbeddedCompletionData
	{
		/// <summary>
		/// A standard header directory of the host (sourceDir) and where the project sees it
		/// (targetDir).
		/// </summary>
		public class HeaderDirectoryMapping
		{
			public string sourceDir;
			public string targetDir;
		}

		/// <summary>
		/// The MCU's build variables plus the project name ones; sample sources and framework
		/// paths are expanded with them.
		/// </summary>
		public Dictionary<string, string> LastSystemVars = new Dictionary<string, string>();

		public TestFrameworkDefinition.TestPlatform TestPlatform;

		public List<string> IncludeDirectories = new List<string>();
		public List<PreprocessorMacro> PreprocessorMacros = new List<PreprocessorMacro>();
		public List<HeaderDirectoryMapping> HostStandardHeaders = new List<HeaderDirectoryMapping>();

		/// <summary>
		/// Adds include directories and "A=B" macro definitions, with their $$NAME$$ references
		/// expanded from the system variables and then from the framework properties.
		/// </summary>
		public void Append(string[] includeDirs, string[] macros, Dictionary<string, string> systemVars, Dictionary<string, string> frameworkProperties)
		{
			if (includeDirs != null)
				foreach (var dir in VariableHelper.ExpandVariables(includeDirs, systemVars, frameworkProperties))
					IncludeDirectories.Add(dir);

			if (macros != null)
				foreach (var macro in VariableHelper.ExpandVariables(macros, systemVars, frameworkProperties))
					PreprocessorMacros.Add(PreprocessorMacro.FromAEqualsBForm(macro, false));
		}
	}
}
