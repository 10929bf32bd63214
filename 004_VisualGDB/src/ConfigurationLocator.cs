using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VisualGDB;

/// <summary>
/// Finds the settings of a project for the program's actions.
/// </summary>
internal static class ConfigurationLocator
{
	/// <summary>
	/// The settings of a project that has no settings file yet: every subsystem at its defaults.
	/// </summary>
	public static VisualGDBProjectSettings2 CreateDefaultSettings() => new VisualGDBProjectSettings2();

	/// <summary>
	/// Whether the IDE's inline builder can build the project: it builds the projects that
	/// ProjectBuilder builds, those built by make or CMake.
	/// </summary>
	public static bool SupportsInlineBuild(VisualGDBProjectSettings2 settings)
	{
		var build = settings?.Build;
		return build is VisualGDB.Backend.Subsystems.Build.Make.MakeBuildSubsystemSettings || build is VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings;
	}

	static readonly Dictionary<Type, object[]> _Plugins = new Dictionary<Type, object[]>();
	static readonly Dictionary<Type, object> _Kinds = new Dictionary<Type, object>();

	/// <summary>
	/// The one instance of a kind of build configuration (MakeConfigurationKind makes the Makefile
	/// of a new project).
	/// </summary>
	public static _Ty Get<_Ty>() where _Ty : class, new()
	{
		lock (_Kinds)
		{
			if (!_Kinds.TryGetValue(typeof(_Ty), out var kind))
				_Kinds[typeof(_Ty)] = kind = new _Ty();
			return (_Ty)kind;
		}
	}

	/// <summary>
	/// The subsystem plug-in of the kind _Ty (IProjectSubsystem for the project settings,
	/// IPathResolver2 for the build settings, and so on) that handles the given subsystem settings:
	/// the one whose SupportedTypes holds their type. Without one (or without settings) the result
	/// is null, or an exception when throwIfMissing is set.
	/// </summary>
	public static _Ty Locate<_Ty>(object settings, bool throwIfMissing) where _Ty : class
	{
		// Settings of a derived type (QMake settings are make settings too) go to the plug-in of
		// the most derived type that they are.
		object best = null;
		Type bestType = null;
		if (settings != null)
			foreach (var plugin in GetPlugins(typeof(_Ty)))
				foreach (var t in ((IConverterInfo)plugin).SupportedTypes ?? new Type[0])
					if (t != null && t.IsInstanceOfType(settings) && (bestType == null || bestType.IsAssignableFrom(t)))
					{
						best = plugin;
						bestType = t;
					}
		if (best != null)
			return (_Ty)best;

		if (throwIfMissing)
			throw new Exception(settings == null ? "Missing subsystem settings" : "No subsystem plugin supports " + settings.GetType().Name);
		return null;
	}

	static bool IsPlugin(Type type, Type kind)
	{
		try
		{
			return type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && kind.IsAssignableFrom(type) && typeof(IConverterInfo).IsAssignableFrom(type)
				&& type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
		}
		catch (TypeLoadException)
		{
			// A class whose fields name types missing on this machine (screens where WPF is absent) is no plug-in.
			return false;
		}
	}

	/// <summary>
	/// One instance of each plug-in class of the core that is of the given kind.
	/// </summary>
	static object[] GetPlugins(Type kind)
	{
		lock (_Plugins)
		{
			if (!_Plugins.TryGetValue(kind, out var plugins))
			{
				Type[] allTypes;
				try
				{
					allTypes = typeof(ConfigurationLocator).Assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException ex)
				{
					allTypes = ex.Types.Where(t => t != null).ToArray();
				}

				plugins = allTypes
					.Where(t => IsPlugin(t, kind))
					.Select(t => Activator.CreateInstance(t, true))
					.ToArray();
				_Plugins[kind] = plugins;
			}
			return plugins;
		}
	}
}
