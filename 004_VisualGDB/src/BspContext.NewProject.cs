using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// What the classic embedded wizard asks of the embedded project subsystem for a new project: the
/// frameworks that a template or test framework names, and the BSP reference of the new project's
/// MSBuild configurations.
/// </summary>
internal partial class BspContext
{
	/// <summary>
	/// Finds the frameworks of a device's toolchain by ID or class ID, among those that fit the
	/// device.
	/// </summary>
	public class FrameworkExpander
	{
		readonly LoadedBSP.ConfiguredMCU _MCU;
		Dictionary<string, EmbeddedFramework> _Frameworks;

		public FrameworkExpander(LoadedBSP.ConfiguredMCU mcu)
		{
			_MCU = mcu;
		}

		/// <summary>
		/// The frameworks named by ids (an ID or a class ID each), in that order; a name that no
		/// framework of the toolchain has is left out. Null ids give none.
		/// </summary>
		public IEnumerable<EmbeddedFramework> GetFrameworks(IEnumerable<string> ids)
		{
			if (_Frameworks == null)
			{
				var compatible = _MCU?.BSP?.Toolchain == null ? new EmbeddedFramework[0] : AppHost.BspManager.EnumerateEmbeddedFrameworks(_MCU.BSP.Toolchain).Where(fw => fw.ID != null && fw.IsCompatibleWithMCU(_MCU.ExpandedMCU?.ID));
				_Frameworks = BuildLookupMap(compatible);
			}
			var result = new List<EmbeddedFramework>();
			foreach (var id in ids ?? new string[0])
				if (id != null && _Frameworks.TryGetValue(id, out var fw))
					result.Add(fw);
			return result;
		}
	}

	/// <summary>
	/// Writes the project's BSP reference (ApplyBspProperties) into each MSBuild configuration of
	/// a new project (a Makefile project records it as package information instead; a project
	/// without a VS project, of the CMake project subsystem, has none) and saves the project;
	/// saveProfile also saves the device profile.
	/// </summary>
	public void SetupProjectDefaults(BuildTarget3 project, IProjectEditContext edit, bool saveProfile)
	{
		var configurations = project?.VCProject?.Configurations?.Where(c => !(c is IMakeConfiguration)).ToArray();
		if (configurations?.Length > 0)
		{
			foreach (var configuration in configurations)
				ApplyBspProperties(configuration);
			project.Save();
		}
		if (saveProfile)
			SaveProfileInformation();
	}
}
