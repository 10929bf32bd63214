namespace VisualGDB.Backend
{
	/// <summary>
	/// Settings kept under the program's registry key: the public fields of the derived class are
	/// read from the named subkey when it is made (so a stored value replaces the field's
	/// initializer) and written back by Save.
	/// </summary>
	public abstract class SettingsStoreBase
	{
		readonly string _SubKey;

		protected SettingsStoreBase(string subKey)
		{
			_SubKey = subKey;
			using (var key = AppHost.OpenRegistryKey(subKey, false))
				RegistryPersistence.LoadFromRegistry(this, key, GetType().Assembly);
		}

		public void Save()
		{
			using (var key = AppHost.OpenRegistryKey(_SubKey, true))
				RegistryPersistence.SaveToRegistry(this, key, GetType().Assembly);
		}
	}
}
