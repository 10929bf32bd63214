using System;

namespace ESP8266DebugPackage
{
	/// <summary>
	/// The value that an enum member passes on the command line, and the text that describes it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class ArgumentValueAttribute : Attribute
	{
		public readonly string Value;
		public readonly string Description;

		public ArgumentValueAttribute(string value, string description)
		{
			Value = value;
			Description = description;
		}
	}
}
