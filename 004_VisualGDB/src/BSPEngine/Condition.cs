using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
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
		/// Evaluates the condition; the variables are looked up in the first dictionary, then in
		/// the second one, and the frameworks are keyed by their IDs. A missing argument counts as
		/// true, as for a file or flag with no condition.
		/// </summary>
		public bool IsTrue(IDictionary<string, string> variables, IDictionary<string, string> moreVariables = null, IDictionary frameworks = null)
		{
			switch (this)
			{
				case And and:
					foreach (var arg in and.Arguments ?? new Condition[0])
						if (arg != null && !arg.IsTrue(variables, moreVariables, frameworks))
							return false;
					return true;
				case Or or:
					foreach (var arg in or.Arguments ?? new Condition[0])
						if (arg == null || arg.IsTrue(variables, moreVariables, frameworks))
							return true;
					return false;
				case Not not:
					return not.Argument != null && !not.Argument.IsTrue(variables, moreVariables, frameworks);
				case MatchesRegex match:
					{
						string value = VariableHelper.ExpandVariables(match.Expression, variables, moreVariables) ?? "";
						return System.Text.RegularExpressions.Regex.IsMatch(value, match.Regex ?? "", match.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
					}
				case Equals equals:
					{
						string value = VariableHelper.ExpandVariables(equals.Expression, variables, moreVariables);
						return string.Equals(value, equals.ExpectedValue, equals.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
					}
				case ReferencesFramework framework:
					return frameworks != null && framework.FrameworkID != null && frameworks.Contains(framework.FrameworkID);
				default:
					throw new NotSupportedException("Unknown condition: " + GetType().Name);
			}
		}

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
