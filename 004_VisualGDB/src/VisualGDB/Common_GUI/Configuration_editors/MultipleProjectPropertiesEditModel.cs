using System.Linq;
using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.Common_GUI.Configuration_editors
{
	/// <summary>
	/// Edits the properties that several configurations of a project share.
	/// </summary>
	internal static class MultipleProjectPropertiesEditModel
	{
		/// <summary>
		/// Gives a new make configuration the IntelliSense properties (include paths, forced
		/// includes, preprocessor definitions) of the project's first other make configuration,
		/// through the project API; those the new configuration already has are kept.
		/// </summary>
		public static void CopyAdvancedPropertiesAsAPI(IVCProject project, IMakeConfiguration newConfiguration)
		{
			var source = project?.Configurations?.OfType<IMakeConfiguration>().FirstOrDefault(c => c.NameIncludingPlatform != newConfiguration.NameIncludingPlatform);
			if (source == null)
				return;

			if (string.IsNullOrEmpty(newConfiguration.IncludePaths))
				newConfiguration.IncludePaths = source.IncludePaths;
			if (string.IsNullOrEmpty(newConfiguration.ForcedIncludes))
				newConfiguration.ForcedIncludes = source.ForcedIncludes;
			if (string.IsNullOrEmpty(newConfiguration.PreprocessorDefinitions))
				newConfiguration.PreprocessorDefinitions = source.PreprocessorDefinitions;
		}
	}
}
