using System.Text.RegularExpressions;

namespace MeldeTia
{
	/// <summary>
	/// A regular expression kept as its pattern text, so that it can be stored in settings files;
	/// the compiled form is built on first use.
	/// </summary>
	public class SerializableRegex
	{
		private string expression;
		private bool isCaseInsensitive;
		private Regex regex;

		public SerializableRegex()
		{
		}

		public SerializableRegex(string expression)
		{
			this.expression = expression;
		}

		public string Expression
		{
			get { return expression; }
			set
			{
				expression = value;
				regex = null;
			}
		}

		public bool IsCaseInsensitive
		{
			get { return isCaseInsensitive; }
			set
			{
				isCaseInsensitive = value;
				regex = null;
			}
		}

		private Regex Regex
		{
			get
			{
				Regex result = regex;
				if (result == null)
					regex = result = new Regex(expression ?? "", isCaseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None);
				return result;
			}
		}

		public RegexMatch Match(string text)
		{
			return new RegexMatch(Regex.Match(text ?? ""));
		}

		public bool IsMatch(string text)
		{
			return text != null && Regex.IsMatch(text);
		}

		public override string ToString()
		{
			return expression;
		}
	}
}
