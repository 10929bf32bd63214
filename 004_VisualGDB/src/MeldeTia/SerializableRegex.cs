using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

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

		/// <summary>
		/// The group that holds the value the expression is used for (such as the version of a tag).
		/// </summary>
		public int PrimaryIndex;

		/// <summary>
		/// When set, the time of each match is added up in it.
		/// </summary>
		[XmlIgnore]
		public RegexProfiler Profiler;

		public RegexMatch Match(string text)
		{
			if (Profiler == null)
				return new RegexMatch(Regex.Match(text ?? ""));
			var watch = Stopwatch.StartNew();
			var match = Regex.Match(text ?? "");
			Profiler.Record(expression, watch.Elapsed, match.Success);
			return new RegexMatch(match);
		}

		public bool IsMatch(string text)
		{
			if (Profiler == null)
				return text != null && Regex.IsMatch(text);
			var watch = Stopwatch.StartNew();
			bool result = text != null && Regex.IsMatch(text);
			Profiler.Record(expression, watch.Elapsed, result);
			return result;
		}

		public override string ToString()
		{
			return expression;
		}
	}
}
