using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// What the scope strings of SymbolNameFormatter.Scopes tell about the scope they name.
	/// </summary>
	public static class SymbolScopeExtensions
	{
		static readonly string[] AnonymousPrefixes = { "(anonymous ", "(unnamed " };

		/// <summary>
		/// The kind of an unnamed scope ("(anonymous namespace)", "(anonymous struct at a.c:3:1)",
		/// "(unnamed union ...)", "(lambda at ...)") followed by a space, as TokenClassifier.GetTypeName
		/// spells kinds; null for a null scope or a named one, whose text does not say what it is.
		/// </summary>
		public static string GetParentType(this string scope)
		{
			if (scope == null || !scope.StartsWith("(", StringComparison.Ordinal))
				return null;
			if (scope.StartsWith("(lambda", StringComparison.Ordinal))
				return "lambda ";
			foreach (var prefix in AnonymousPrefixes)
			{
				if (!scope.StartsWith(prefix, StringComparison.Ordinal))
					continue;
				int end = scope.IndexOfAny(new[] { ' ', ')' }, prefix.Length);
				if (end > prefix.Length)
					return scope.Substring(prefix.Length, end - prefix.Length) + " ";
			}
			return null;
		}
	}
}
