using System;
using System.Linq;
using System.Reflection;

public static partial class AppHost
{
	static Type[] _TestContainerSerializer;

	/// <summary>
	/// The extra types that reading or writing a test container (.vgdbtestcontainer) or the debug
	/// launch options (the IDE's launch writes them, GDBDebugEngine.LaunchSuspended reads them)
	/// needs: the kinds of project-specific IDE info that they may hold (each kind of project
	/// derives its own, and the base names only some of them).
	/// </summary>
	public static Type[] TestContainerSerializer
	{
		get
		{
			if (_TestContainerSerializer == null)
			{
				Type[] allTypes;
				try
				{
					allTypes = typeof(SpecificIDEInfoBase).Assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException ex)
				{
					allTypes = ex.Types.Where(t => t != null).ToArray();
				}
				_TestContainerSerializer = allTypes.Where(IsSpecificIDEInfo).ToArray();
			}
			return _TestContainerSerializer;
		}
	}

	static bool IsSpecificIDEInfo(Type type)
	{
		try
		{
			return type.IsClass && !type.IsAbstract && typeof(SpecificIDEInfoBase).IsAssignableFrom(type);
		}
		catch (TypeLoadException)
		{
			// A class whose fields name types missing on this machine (screens where WPF is absent)
			// is no IDE info.
			return false;
		}
	}
}
