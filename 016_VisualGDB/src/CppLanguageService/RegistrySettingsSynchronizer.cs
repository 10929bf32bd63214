using System;
using System.Reflection;
using CppProjectEngine.Settings;
using Microsoft.Win32;

namespace CppLanguageService
{
	/// <summary>
	/// Host stand-in: ties the settings groups marked [FieldTag] (the C/C++ formatting group) to the
	/// IDE's C/C++ settings key under HKEY_CURRENT_USER. Synchronizing reads those groups from that
	/// key with the registry loader the settings use themselves (RegistryPersistence: DWORD values,
	/// one subkey per nested group); the IDE's own value names and its roaming string encoding are
	/// not mapped, so values the loader cannot read keep their current setting.
	/// </summary>
	public class RegistrySettingsSynchronizer : IRegistrySettingsSynchronizer
	{
		readonly string _KeyPath;
		readonly CppLanguageServiceSettings _Settings;
		readonly bool _IsRoamingKey;

		/// <param name="keyPath">The IDE's C/C++ key, relative to HKEY_CURRENT_USER</param>
		/// <param name="isRoamingKey">True for the private-settings key of newer IDEs</param>
		public RegistrySettingsSynchronizer(string keyPath, CppLanguageServiceSettings settings, bool isRoamingKey)
		{
			_KeyPath = keyPath;
			_Settings = settings;
			_IsRoamingKey = isRoamingKey;
		}

		public bool IsFieldMappedToVs(FieldInfo fld) => fld != null && fld.IsDefined(typeof(FieldTagAttribute), false);

		public void SynchronizeWithVsSettings(object settings)
		{
			settings = settings ?? _Settings;
			if (settings == null)
				return;

			using (var key = Registry.CurrentUser.OpenSubKey(_KeyPath))
			{
				if (key == null)
					return;
				foreach (var fld in settings.GetType().GetFields())
				{
					if (fld.IsStatic || !IsFieldMappedToVs(fld))
						continue;
					object group = fld.GetValue(settings);
					if (group == null)
						continue;
					// Value-type groups are filled as a boxed copy and written back.
					RegistryPersistence.LoadFromRegistry(group, key, fld.FieldType.Assembly);
					fld.SetValue(settings, group);
				}
			}
		}
	}
}
