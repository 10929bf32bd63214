/*
 * Synchronizes a settings object with VS settings and tells which fields are mapped there.
 */
using MeldeTia.Settings;

namespace CppProjectEngine.Settings
{
	public interface IRegistrySettingsSynchronizer
	{
		void SynchronizeWithVsSettings(object settings);
		bool IsFieldMappedToVs(System.Reflection.FieldInfo fld);
	}
}
