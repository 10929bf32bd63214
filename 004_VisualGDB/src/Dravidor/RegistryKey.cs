namespace Dravidor
{
	/// <summary>
	/// A key under the program's registry key (AppHost.OpenRegistryKey) where a wizard page keeps
	/// the choices it offers again next time. Each access opens the key anew; reading a key that was
	/// never written gives the default. A null value name stands for the key's default value.
	/// </summary>
	internal class RegistryKey
	{
		readonly string _Path;

		public RegistryKey(string path)
		{
			_Path = path;
		}

		public object Get(string name)
		{
			using (var key = AppHost.OpenRegistryKey(_Path, false))
				return key?.GetValue(name);
		}

		public object GetDefaultValue() => Get(null);

		/// <summary>
		/// A value that is missing or is not a number gives defaultValue.
		/// </summary>
		public int GetInt(string name, int defaultValue)
		{
			var value = Get(name);
			if (value is int i)
				return i;
			if (value is string s && int.TryParse(s, out i))
				return i;
			return defaultValue;
		}

		public int GetIntValue(string name, int defaultValue) => GetInt(name, defaultValue);

		/// <summary>
		/// Writing null removes the value, so that reading it gives the default again.
		/// </summary>
		public void Write(string name, object value)
		{
			using (var key = AppHost.OpenRegistryKey(_Path, true))
			{
				if (value == null)
					key.DeleteValue(name ?? "", false);
				else
					key.SetValue(name, value);
			}
		}

		public void WriteDefault(object value) => Write(null, value);
	}
}
