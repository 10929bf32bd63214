/*
 * Exposes string helpers to a script evaluator. InvokeWrapper and BoolInvokeWrapper take a handler
 * that works on plain strings, unwrap the DataValue2 symbol and arguments into strings, call the
 * handler, and wrap its result back as a string or bool value. StringFunctions holds handlers of
 * that shape for prefix, case, trim and text-matching operations.
 */
using MeldeTia.Tools;
using System;
using System.Linq;
using System.Text.RegularExpressions;

public static class ScriptFunctions
{
	public class InvokeWrapper
	{
		FunctionHandler m_Function;
		public InvokeWrapper(FunctionHandler f)
		{
			m_Function = f;
		}

		/// <summary>
		/// Throws for null, for any value that is not a StringValue, and for a StringValue holding
		/// null, since all three give a null result here.
		/// </summary>
		public static string ExtractString(DataValue2 value)
		{
			string result = (value as DataValue2.StringValue)?.Value;
			if (result == null)
				throw new Exception(string.Format("{0} is not a string", value));
			return result;
		}

		public DataValue2 Invoke(EvalContext scope, EvaluationContext context, DataValue2 symbol, DataValue2[] args)
		{
			// The symbol is unwrapped before the arguments, so a non-string symbol throws first.
			// Each argument goes through ExtractString, and a null handler result becomes an empty
			// string.
			return new DataValue2.StringValue(m_Function(scope, context, ExtractString(symbol), args.ArraySelect<DataValue2, string>(ExtractString)) ?? "");
		}
	}

	public class BoolInvokeWrapper
	{
		PredicateHandler m_Function;
		public BoolInvokeWrapper(PredicateHandler f)
		{
			m_Function = f;
		}

		public static string ExtractString(DataValue2 value)
		{
			string result = (value as DataValue2.StringValue)?.Value;
			if (result == null)
				throw new Exception(string.Format("{0} is not a string", value));
			return result;
		}

		public DataValue2 InvokeBool(EvalContext scope, EvaluationContext context, DataValue2 symbol, DataValue2[] args)
		{
			// Unwraps the symbol and arguments the same way as InvokeWrapper.Invoke; the handler's
			// bool is returned as a BoolValue.
			return new DataValue2.BoolValue(m_Function(scope, context, ExtractString(symbol), args.ArraySelect<DataValue2, string>(ExtractString)));
		}
	}

	public static class StringFunctions
	{
		public static string StripPrefix(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			// Handlers that take an argument reject any other count with a plain exception instead
			// of an index error.
			if (args.Length != 1)
				throw new Exception("Expected 1 argument");
			// Removes one copy only: 'libfoo' with 'lib' gives 'foo', and 'liblibfoo' gives
			// 'libfoo'. An empty prefix leaves s unchanged.
			if (s.StartsWith(args[0]))
				return s.Substring(args[0].Length);

			return s;
		}

		public static string PrependArg(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			if (args.Length != 1)
				throw new Exception("Expected 1 argument");
			return args[0] + s;
		}

		/// <summary>
		/// Uses the current culture's casing rules; any arguments are ignored.
		/// </summary>
		public static string ToUpperCase(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			return s.ToUpper();
		}

		public static string ToLowerCase(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			return s.ToLower();
		}
		public static string CapitalizeFirst(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			// Null or empty input is returned as is. Otherwise only the first character changes,
			// so 'value' becomes 'Value'.
			if (!string.IsNullOrEmpty(s))
				s = char.ToUpper(s[0]) + s.Substring(1);
			return s;
		}

		public static string LowerFirst(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			if (!string.IsNullOrEmpty(s))
				s = char.ToLower(s[0]) + s.Substring(1);
			return s;
		}

		public static string TrimChars(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			// The first argument is a set of characters, not a substring: '-x-' with '-' gives
			// 'x', and 'abxba' with 'ab' gives 'x'. Without that argument, whitespace is trimmed.
			if (args.Length > 0 && args[0] != null)
				return s.Trim(args[0].ToArray());
			else
				return s.Trim();
		}

		public static string TrimStartChars(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			if (args.Length > 0 && args[0] != null)
				return s.TrimStart(args[0].ToArray());
			else
				return s.TrimStart();
		}

		public static string TrimEndChars(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			if (args.Length > 0 && args[0] != null)
				return s.TrimEnd(args[0].ToArray());
			else
				return s.TrimEnd();
		}

		public static bool ContainsText(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			if (args.Length != 1)
				throw new Exception("Expected 1 argument");
			return s.Contains(args[0]);
		}
		public static bool StartsWithText(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			if (args.Length != 1)
				throw new Exception("Expected 1 argument");
			return s.StartsWith(args[0]);
		}

		public static bool EndsWithText(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			if (args.Length != 1)
				throw new Exception("Expected 1 argument");
			return s.EndsWith(args[0]);
		}

		public static bool MatchesPattern(EvalContext scope, EvaluationContext context, string s, string[] args)
		{
			if (args.Length != 1)
				throw new Exception("Expected 1 argument");
			// args[0] is a regular expression searched anywhere in s unless the pattern anchors
			// itself, so 'o' matches 'foo'.
			return Regex.IsMatch(s, args[0]);
		}
	}
}
