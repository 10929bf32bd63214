using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// A regular expression stored in XML as its pattern text.
	/// </summary>
	public class SerializableRegularExpression
	{
		Regex _Regex;

		[XmlText]
		public string Pattern
		{
			get { return _Regex?.ToString(); }
			set { _Regex = value == null ? null : new Regex(value); }
		}

		public bool IsMatch(string text)
		{
			return _Regex?.IsMatch(text) ?? false;
		}

		public override string ToString()
		{
			return Pattern;
		}
	}
}
