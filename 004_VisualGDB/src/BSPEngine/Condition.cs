using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// A condition of a BSP (on which a file, flag or setting depends) over the values of the
	/// project's variables and the frameworks it references.
	/// </summary>
	[XmlInclude(typeof(And)), XmlInclude(typeof(Or)), XmlInclude(typeof(Not)), XmlInclude(typeof(MatchesRegex)), XmlInclude(typeof(Equals)), XmlInclude(typeof(ReferencesFramework))]
	public abstract class Condition
	{
		/// <summary>
		/// True when every argument is.
		/// </summary>
		public class And : Condition
		{
			public Condition[] Arguments;
		}

		/// <summary>
		/// True when any argument is.
		/// </summary>
		public class Or : Condition
		{
			public Condition[] Arguments;
		}

		public class Not : Condition
		{
			public Condition Argument;
		}

		/// <summary>
		/// The expression, with its variables expanded, matches the regular expression.
		/// </summary>
		public class MatchesRegex : Condition
		{
			public string Expression;
			public string Regex;
			public bool IgnoreCase;
		}

		/// <summary>
		/// The expression, with its variables expanded, is the expected value.
		/// </summary>
		public new class Equals : Condition
		{
			public string Expression;
			public string ExpectedValue;
			public bool IgnoreCase;
		}

		/// <summary>
		/// The project references the framework with this ID.
		/// </summary>
		public class ReferencesFramework : Condition
		{
			public string FrameworkID;
		}
	}
}
