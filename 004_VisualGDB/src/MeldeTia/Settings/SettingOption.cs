namespace MeldeTia.Settings
{
	/// <summary>
	/// One choice of an enumerable setting: the value that is stored when it is picked, and the
	/// text the list shows for it.
	/// </summary>
	public class SettingOption
	{
		public readonly string Value;
		public readonly string Text;

		public SettingOption(string value, string text)
		{
			Value = value;
			Text = text;
		}

		public override string ToString() => Text;
	}
}
