using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Settings;
using VisualTTY.DeviceTerminal;

namespace VisualGDB
{
	/// <summary>
	/// The settings of one project as stored in its .vgdbsettings file: the project, build and debug
	/// subsystem settings, the configurations/platforms that override them, and the per-project
	/// options kept beside them. SavedFileName (not serialized) is the file it was loaded from or
	/// last saved to.
	/// </summary>
	public class VisualGDBProjectSettings2 : XmlTools.SerializableObjectWithFileNameTracking
	{
		public ProjectSubsystemSettingsBase Project;
		public BuildSubsystemSettingsBase Build;
		public DebugSubsystemSettingsBase Debug;

		/// <summary>
		/// The name of the configuration these settings were made for (null for settings shared by
		/// all configurations).
		/// </summary>
		public string ConfigurationName;
		public List<VisualGDBConfiguration> Configurations;

		public string ProjectExtension;
		public CodeSenseSettings CodeSense;
		public CodedTracepointSettings CodedTracepoints;
		public DeviceTerminalSettingsEx DeviceTerminalSettings;
		/// <summary>
		/// The project's smart terminal settings (its Smart Terminal page; the terminal context of
		/// ProjectContextTracker carries them).
		/// </summary>
		public GardaTec.Terminal.ProjectSmartTerminalSettings SmartTerminalSettings;
		public AlternateDebuggerSetup[] DebuggerSetups;
		public string SelectedDebuggerSetupName;
		public string BuildMessageTemplateFile;
		public CustomShortcutSettings CustomShortcuts;
		/// <summary>
		/// Where a remote project keeps its copy of the unit test framework: the framework's
		/// local paths in the files added to the project are rewritten to it.
		/// </summary>
		public string TestFrameworkSubdirectory;
		/// <summary>
		/// The unit test framework the project is set up with, as kept in its settings file: the
		/// project-load check (TestFrameworkCheck) offers its package while it is not installed.
		/// </summary>
		public string TestFrameworkID;
		/// <summary>
		/// Program arguments used before, the most recent first.
		/// </summary>
		public List<string> ProgramArgumentsSuggestions;

		VisualGDBUserPreferences.PreferencesStore _Preferences;

		/// <summary>
		/// The user's own preferences of the project, kept beside its settings file (.user) and not
		/// shared with it: the debug subsystem's preferences (Debug), of the type that its plug-in
		/// names. Null for settings that were not read from or saved to a file.
		/// </summary>
		[XmlIgnore]
		public VisualGDBUserPreferences.PreferencesStore Preferences
		{
			get
			{
				if (_Preferences == null && SavedFileName != null)
				{
					var type = ConfigurationLocator.Locate<DebugSettings>(Debug, false)?.ResultType;
					if (type == null || !typeof(VisualGDBUserPreferences.DebugPreferencesBase).IsAssignableFrom(type))
						type = typeof(VisualGDBUserPreferences.DebugPreferencesBase);
					_Preferences = new VisualGDBUserPreferences.PreferencesStore(SavedFileName + ".user", type);
				}
				return _Preferences;
			}
		}

		public VisualGDBProjectSettings2()
		{
		}

		/// <summary>
		/// New settings that SaveOrThrow() will write to the given file.
		/// </summary>
		public VisualGDBProjectSettings2(string savedFileName)
		{
			SavedFileName = savedFileName;
		}

		static Type[] _SerializationTypes;

		/// <summary>
		/// The subsystem settings and extension classes that the Project/Build/Debug fields (and the
		/// same fields of the configurations) can hold. XmlSerializer must know each of them to read
		/// or write a file that uses it.
		/// </summary>
		public static Type[] SerializationTypes
		{
			get
			{
				if (_SerializationTypes == null)
				{
					Type[] baseTypes = new[]
					{
						typeof(ProjectSubsystemSettingsBase), typeof(BuildSubsystemSettingsBase), typeof(DebugSubsystemSettingsBase),
						typeof(ProjectSubsystemSettingsExtensionBase), typeof(BuildSubsystemSettingsExtensionBase), typeof(DebugSubsystemSettingsExtensionBase),
					};

					Type[] allTypes;
					try
					{
						allTypes = typeof(VisualGDBProjectSettings2).Assembly.GetTypes();
					}
					catch (ReflectionTypeLoadException ex)
					{
						allTypes = ex.Types.Where(t => t != null).ToArray();
					}

					var result = new List<Type>();
					var xmlNames = new HashSet<string>();
					foreach (var type in allTypes)
					{
						if (!DerivesFromAny(type, baseTypes))
							continue;
						if (type.IsAbstract || type.ContainsGenericParameters || !IsPublic(type) || type.GetConstructor(Type.EmptyTypes) == null)
							continue;
						// XmlSerializer refuses two types under one XML name; the first one found is kept.
						var xmlType = type.GetCustomAttribute<XmlTypeAttribute>();
						if (xmlNames.Add((xmlType?.Namespace ?? "") + ":" + (xmlType?.TypeName ?? type.Name)))
							result.Add(type);
					}
					_SerializationTypes = result.ToArray();
				}
				return _SerializationTypes;
			}
		}

		static bool DerivesFromAny(Type type, Type[] baseTypes)
		{
			// Only the chain of base classes is read, so that types whose fields refer to assemblies
			// missing on this machine are not loaded.
			for (var t = type; t != null; t = t.BaseType)
				if (baseTypes.Contains(t))
					return true;
			return false;
		}

		static bool IsPublic(Type type)
		{
			for (; type.IsNested; type = type.DeclaringType)
				if (!type.IsNestedPublic)
					return false;
			return type.IsPublic;
		}

		public static VisualGDBProjectSettings2 Load(string fileName)
		{
			var settings = XmlTools.LoadObject<VisualGDBProjectSettings2>(fileName, SerializationTypes);
			settings.SavedFileName = fileName;
			return settings;
		}

		public static VisualGDBProjectSettings2 Load(ProjectSettingsFileInfo info) => Load(info.SettingsFile);

		/// <summary>
		/// Writes the settings to the file they were loaded from or last saved to.
		/// </summary>
		public void SaveOrThrow()
		{
			if (SavedFileName == null)
				throw new InvalidOperationException("The project settings have no file name to be saved to");
			XmlTools.SaveObject(this, SavedFileName, SerializationTypes);
		}

		/// <summary>
		/// Writes the settings to another file. With updateSavedFileName the settings remember it, so
		/// that later saves go there too; without it (e.g. a temporary copy) SavedFileName stays.
		/// </summary>
		public void SaveAsOrThrow(string fileName, bool updateSavedFileName)
		{
			XmlTools.SaveObject(this, fileName, SerializationTypes);
			if (updateSavedFileName)
				SavedFileName = fileName;
		}

		/// <summary>
		/// Saves like SaveOrThrow(), but returns false instead of throwing.
		/// </summary>
		public bool TrySave()
		{
			try
			{
				SaveOrThrow();
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
