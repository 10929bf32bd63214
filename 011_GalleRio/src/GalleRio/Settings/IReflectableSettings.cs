/*
 * Declares settings that are handled by reflecting over fields. They can skip chosen fields, save
 * themselves and supply defaults.
 */
using System.Reflection;

namespace GalleRio.Settings
{
	public interface IReflectableSettings
	{
		bool ShouldSkipReflectingField(FieldInfo fld);
		void Save();
		object GetDefaultSettings();
	}
}
