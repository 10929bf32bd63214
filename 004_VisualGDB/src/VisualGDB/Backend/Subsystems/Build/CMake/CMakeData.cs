/*
 * Data holder grouping CMake command names, built-in variable names, a preset schema and a version
 * string.
 */
namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	public class CMakeData
	{
		public class Command
		{
			public string Name;
		}

		public class Variable
		{
			public string Name;
		}

		/// <summary>
		/// Arrays stay null until assigned, since nothing here initializes them.
		/// </summary>
		public Command[] Commands;
		public Variable[] BuiltInVariables;
		public CMakePresetSchema Presets;
		public string CMakeVersionForNewProjects;
	}
}
