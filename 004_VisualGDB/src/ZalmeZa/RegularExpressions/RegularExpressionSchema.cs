namespace ZalmeZa.RegularExpressions
{
	/// <summary>
	/// The fields that a kind of parsed line has (for example a build message): a rule of that kind
	/// maps its capture groups onto these fields by name.
	/// </summary>
	public class RegularExpressionSchema
	{
		public string ID;
		public string Title;
		public string Description;
		public Field[] Fields;

		public class Field
		{
			public string Name;
		}
	}
}
