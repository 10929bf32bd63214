/*
 * Offers and applies fixes for undefined-symbol build errors using an AutoFixes.xml database
 * stored in the BSP directory. AssignAvailableFixes loads that database, maps each undefined
 * symbol name through its symbol and source-file tables to fragment references, and asks GetFixes
 * to turn those into FrameworkFix actions. A FrameworkFix can describe the settings it would
 * request, and applying one merges every pending FrameworkFix into a single project edit. That
 * edit adds the framework IDs and writes the merged configuration values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems;
using System.IO;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Project;
using System.ComponentModel.Design;
using System.Xml.Serialization;
using Dravidor.ProjectSystems.BaseTypes;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;

class FrameworkFixProvider
{
	public void AssignAvailableFixes(FixableBuildErrors error)
	{
		// No fixes are assigned when the database cannot be loaded, so each symbol's
		// AvailableFixes stays unchanged.
		var database = FrameworkFixDatabase.TryLoad(error.EmbeddedProjectSubsystem, error.Context);
		if (database == null)
			return;

		var undefinedSymbols = database.SecondaryObjectsByName;

		foreach (var us in error.UndefinedSymbols.EnsureNotNull())
		{
			// Each secondary entry's PrimaryObjectIndex selects a SourceFiles entry, whose
			// one-based fragment and framework indexes form the lookup key.
			var fix = database.GetFixes(undefinedSymbols.GetOrDefault(us.Name ?? "")?.Select(x => new FragmentReference(database.Database.SourceFiles.TryGet(x.PrimaryObjectIndex))));
			us.AvailableFixes = fix;
		}
	}

	/// <summary>
	/// Returns true only if every entry's key is present in settings with exactly the same value;
	/// an empty entry array yields true.
	/// </summary>
	static bool ContainsAllValues(Dictionary<string, string> settings, SysVarEntry[] entries)
	{
		foreach (var entry in entries.EnsureNotNull())
		{
			if (!settings.TryGetValue(entry.Key, out var value) || value != entry.Value)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Settings are merged in order: current config first, then newSettings override, then
	/// minimumSettings only fill keys still absent. Example: current A=1, new A=2, minimum A=3 and
	/// B=4 gives A=2, B=4.
	/// </summary>
	static void UpdateBSPEnvironment(BuildTarget3 target, PathSegments context, HashSet<string> frameworks, Dictionary<string, string> newSettings, Dictionary<string, string> minimumSettings)
	{
		using (var configuration = new ProjectConfiguration(context.ProjectSettings, null, context.IdeInfo as IDELevelProjectInfoForPropertyEditing, false, null, ContextFlags.Default, null))
		{
			var projectInfo = configuration.BuildSubsystem as EmbeddedFrameworkTool;
			// The property state is created from the build subsystem so the new framework set can
			// be written into it before the project is edited.
			var properties = configuration.BuildSubsystem.CreateState() as EmbeddedFrameworkChanges;
			(projectInfo as LicenseDataBlock)?.ApplyProjectConfigurationChanges(properties, null);

			var settings = PropertyDictionary.ReadPropertyDictionary(projectInfo.FrameworkSettings?.Config);
			foreach (var sv in newSettings)
				settings[sv.Key] = sv.Value;
			foreach (var sv in minimumSettings)
			{
				if (!settings.ContainsKey(sv.Key))
					settings[sv.Key] = sv.Value;
			}

			// Framework IDs are the existing ones plus the requested ones, with duplicates
			// removed.
			properties.Configuration = new ConfiguredFrameworkSet
			{
				IDs = (projectInfo.FrameworkSettings?.IDs).EnsureNotNull().Concat(frameworks).Distinct().ToArray(),
				Config = PropertyDictionary.MakePropertyDictionary(settings)
			};
			configuration.Settings.First = properties;

			// A second configuration built on top of the modified one is what actually writes the
			// change to the target project.
			using (var updatedConfiguration = new ProjectConfiguration(configuration.ProjectSettings, configuration, configuration.IdeInfo as IDELevelProjectInfoForPropertyEditing, false, null, ContextFlags.Default, null))
			{
				updatedConfiguration.EditProject(target, null);
			}
		}
	}

	/// <summary>
	/// Identifies a fix by its one-based fragment and framework indexes; as a struct with value
	/// equality it serves as the dictionary key that removes duplicate fixes.
	/// </summary>
	public struct FragmentReference
	{
		public readonly int FragmentIndex;
		public readonly int FrameworkIndex;

		public FragmentReference(ConfigurationFixDatabase.ObjectEntry obj)
		{
			FragmentIndex = obj.OneBasedConfigurationFragmentIndex;
			FrameworkIndex = obj.OneBasedFrameworkIndex;
		}
	}

	/// <summary>
	/// Framework is null when the fix only changes MCU configuration; in that case its text and
	/// details come from the MCU's properties.
	/// </summary>
	public class FrameworkFix : FixableBuildErrors.FixAction
	{
		public readonly EmbeddedFramework Framework;
		public readonly ConfigurationFixDatabase.ConfigurationFragment Fragment;
		public readonly ConfigurationFixDatabase.FrameworkReference FrameworkReference;
		public readonly LoadedBSP.ConfiguredMCU Mcu;

		public FrameworkFix(FragmentReference key, EmbeddedFramework framework, ConfigurationFixDatabase.FrameworkReference fxref, ConfigurationFixDatabase.ConfigurationFragment fragment, LoadedBSP.ConfiguredMCU mcu) : base(key)
		{
			Framework = framework;
			Fragment = fragment;
			FrameworkReference = fxref;
			Mcu = mcu;
			if (Framework != null)
				Summary = "Found in " + Framework.UserFriendlyName;
			else
				Summary = "Avaiable via Device Configuration";
		}

		public override string ToString()
		{
			if (Framework != null)
			{
				var reference = "Reference the '" + Framework.UserFriendlyName + "' framework";
				// Only a fragment with requested configuration adds the parameter wording, since
				// ComputeDetails then has entries to list.
				if (Fragment.RequestedConfiguration.IsNullOrEmpty())
					return reference;
				return reference + " and set the following parameters:";
			}
			else
				return "Update MCU configuration";
		}

		/// <summary>
		/// The framework's properties are searched before the MCU's, so a key defined in both takes
		/// the framework's definition.
		/// </summary>
		PropertyEntry TryGetProperty(string ID) => Framework?.ConfigurableProperties?.FindPropertyEntryByUniqueID(ID) ?? Mcu?.ExpandedMCU?.ConfigurableProperties?.FindPropertyEntryByUniqueID(ID);

		/// <summary>
		/// Builds one detail per requested key; unknown keys show the raw key and value, enumerated
		/// ones show the matching suggestion's friendly name or the raw value if none matches.
		/// </summary>
		public override FixableBuildErrors.FixDetail[] ComputeDetails()
		{
			var result = new List<FixableBuildErrors.FixDetail>();

			foreach (var sv in Fragment.RequestedConfiguration.EnsureNotNull())
			{
				var prop = TryGetProperty(sv.Key);
				if (prop == null)
					result.Add(new FixableBuildErrors.FixDetail() { Name = sv.Key, Value = sv.Value });
				else if (prop is PropertyEntry.Enumerated enp)
					result.Add(new FixableBuildErrors.FixDetail() { Name = prop.Name, Value = enp.SuggestionList?.FirstOrDefault(o => o.InternalValue == sv.Value)?.UserFriendlyName ?? sv.Value });
				else if (prop is PropertyEntry.Boolean bp)
				{
					// BooleanValue is true only when the requested text equals the property's
					// ValueForTrue.
					result.Add(new FixableBuildErrors.FixDetail() { Name = prop.Name, Value = sv.Value, IsBoolean = true, BooleanValue = sv.Value == bp.ValueForTrue });
				}
				else
					result.Add(new FixableBuildErrors.FixDetail() { Name = prop.Name, Value = sv.Value });
			}
			return result.ToArray();
		}

		/// <summary>
		/// Applying one framework fix applies all FrameworkFix actions in blockedFixes together, so
		/// they share a single project edit.
		/// </summary>
		internal override void Apply(PathSegments context, BuildTarget3 target, HashSet<FixableBuildErrors.FixAction> blockedFixes)
		{
			HashSet<string> frameworks = new HashSet<string>();
			var newSettings = new Dictionary<string, string>();
			var minimumSetttings = new Dictionary<string, string>();

			foreach (var fx in blockedFixes.OfType<FrameworkFix>())
			{
				if(fx.Framework != null)
				frameworks.Add(fx.Framework.IDForReferenceList);

				// When two fixes request the same key, the fix visited later in the set wins.
				foreach (var sv in fx.Fragment.RequestedConfiguration.EnsureNotNull())
					newSettings[sv.Key] = sv.Value;
				foreach (var sv in fx.FrameworkReference?.MinimalConfiguration ?? new SysVarEntry[0])
					minimumSetttings[sv.Key] = sv.Value;
			}

			UpdateBSPEnvironment(target, context, frameworks, newSettings, minimumSetttings);
			// Every FrameworkFix is removed afterwards because the single update above already
			// covered them.
			blockedFixes.RemoveWhere(x => x is FrameworkFix);
		}
	}

	public class FrameworkFixDatabase
	{
		public readonly ConfigurationFixDatabase Database;
		public readonly Dictionary<string, ConfigurationFixDatabase.SecondaryObjectEntry[]> SecondaryObjectsByName;
		public readonly Dictionary<string, ConfigurationFixDatabase.ObjectEntry> IncludeDirectoriesByName;
		public LoadedBSP.ConfiguredMCU Mcu;
		readonly HashSet<string> missingIncludeFiles;
		readonly Dictionary<string, string> activeBSPSettings;

		FrameworkFixDatabase(ConfigurationFixDatabase database, BspContext context, LoadedBSP.ConfiguredMCU mcu)
		{
			string root = mcu.BSP.Directory;
			Database = database;
			// Groups symbol entries by object name so each undefined symbol can be matched by
			// name.
			SecondaryObjectsByName = Database.Symbols.Where(x => !string.IsNullOrEmpty(x.ObjectName)).GroupBy(x => x.ObjectName)
				.ToOverridingDictionary(x => x.Key, x => x.ToArray());

			// Holds the framework IDs the profile already references; GetFixes uses it to skip
			// frameworks that are already in use.
			missingIncludeFiles = context.Profile.ReferencedFrameworks.EnsureNotNull().ToHashSet();
			activeBSPSettings = context.Profile.FrameworkProperties?.ToDictionary() ?? new Dictionary<string, string>();

			Mcu = mcu;

			// Include directory paths have the BSP root placeholder replaced with the actual BSP
			// directory and are keyed case-insensitively by full path.
			IncludeDirectoriesByName = Database.IncludeDirectories.Where(x => !x.ObjectName.IsNullOrEmpty()).ToOverridingDictionary(x => NativePath.GetFullPathOrNull(x.ObjectName.Replace("$$SYS:BSP_ROOT$$", root)), StringComparer.InvariantCultureIgnoreCase);
		}

		public static FrameworkFixDatabase TryLoad(BspContext bsp, PathSegments context)
		{
			var mcu = bsp?.LoadConfiguredMcu(context, null);
			if (mcu == null)
				return null;
			var dir = (mcu?.BSP)?.Directory;
			if (string.IsNullOrEmpty(dir) || bsp.Profile == null)
				return null;

			// The database counts as present if either the plain XML file or its .gz form exists.
			string fxs = Path.Combine(dir, "AutoFixes.xml");
			if (!File.Exists(fxs) && !File.Exists(fxs + ".gz"))
				return null;
			return new FrameworkFixDatabase(XmlTools.LoadObject<ConfigurationFixDatabase>(fxs), bsp, mcu);
		}

		public FrameworkFix[] GetFixes(IEnumerable<FragmentReference> keys)
		{
			Dictionary<FragmentReference, FrameworkFix> result = new Dictionary<FragmentReference, FrameworkFix>();
			foreach (var k in keys.EnsureNotNull())
			{
				// Stored indexes are one-based, so 1 is subtracted before looking up tables.
				var fxRef = Database.Frameworks.TryGet(k.FrameworkIndex - 1);
				var conf = Database.ConfigurationTable.TryGet(k.FragmentIndex - 1);

				bool isSuitable = false;
				// A fix is offered if its framework is not yet referenced, or, failing that, if
				// its requested values are not all already active.
				if (fxRef?.ID != null && !missingIncludeFiles.Contains(fxRef.ID))
					isSuitable = true;
				else if(conf.RequestedConfiguration != null && !ContainsAllValues(activeBSPSettings, conf.RequestedConfiguration))
					isSuitable = true;

				EmbeddedFramework fx = null;
				// The framework must match by class ID or ID and be compatible with the current
				// MCU.
				if (fxRef != null)
					fx = Mcu.BSP.BSP.Frameworks?.FirstOrDefault(f => (f.ClassID == fxRef.ID || f.ID == fxRef.ID) && f.IsCompatibleWithMCU(Mcu.ExpandedMCU.ID));

				// A fix that names a framework is dropped when no compatible framework is found,
				// while a fix with no framework reference is kept.
				if (isSuitable && (fx != null || fxRef == null))
				{
					if (!result.ContainsKey(k))
						result[k] = new FrameworkFix(k, fx, fxRef, conf, Mcu);
				}
			}
			return result.Values.ToArray();
		}
	}
}
