/*
 * Settings that can be reflected field by field, with skip rules, saving and defaults.
 */
using System.Reflection;

namespace CppProjectEngine.Interfaces
{
	public interface IReflectableSettings
	{
		bool ShouldSkipReflectingField(FieldInfo fld);
		void Save();
		object GetDefaultSettings();
	}
}
