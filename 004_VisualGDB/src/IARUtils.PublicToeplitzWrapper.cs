/*
 * Translates BSPEngine condition trees into CMake `if()` expression text and rewrites `$$NAME$$`
 * tokens into CMake variable references. Compile creates one CompilationContext, and
 * GenerateCMakeCondition walks the tree recursively with it. Case-insensitive checks emit
 * `string(TOUPPER ...)` helper commands into that context and refer to their `_tmpN` results. The
 * expression and the collected helper lines are then returned together as a CompiledCondition.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BSPEngine;

internal static class ConditionCompiler
{
    /// <summary>
    /// Colons and spaces both become underscores, so "a:b c" gives "BSP_FRAMEWORK_a_b_c".
    /// </summary>
    public static string FrameworkDefine(string userPath)
    {
        return "BSP_FRAMEWORK_" + userPath.Replace(':', '_').Replace(' ', '_');
    }

    public static string DefinedFramework(string frameworkID)
    {
        return "DEFINED " + FrameworkDefine(frameworkID);
    }

    /// <summary>
    /// Every sub-condition is parenthesised, so nested AND/OR/NOT keep the tree's grouping in
    /// CMake.
    /// </summary>
    static string ProcessConditionString(Condition condition, CompilationContext builder)
    {
        return "(" + GenerateCMakeCondition(condition, builder) + ")";
    }

    static string GenerateCMakeCondition(Condition condition, CompilationContext builder)
    {
        // A missing condition compiles to TRUE, so it always holds.
        if (condition == null)
            return "TRUE";

        if (condition is BSPEngine.Condition.And andCondition)
            return string.Join(" AND ", andCondition.Arguments.Select(x => ProcessConditionString(x, builder)).ToArray());

        if (condition is BSPEngine.Condition.Or orCondition)
            return string.Join(" OR ", orCondition.Arguments.Select(x => ProcessConditionString(x, builder)).ToArray());

        if (condition is BSPEngine.Condition.Not notCondition)
            return "NOT " + ProcessConditionString(notCondition.Argument, builder);

        if (condition is BSPEngine.Condition.MatchesRegex matchCondition)
        {
            var expr = ExpandVariables(matchCondition.Expression);
            var regex = matchCondition.Regex;
            // The expression and the regex are both uppercased at CMake time through temp
            // variables, so the MATCHES test compares uppercased values; e.g. the first call
            // yields "${_tmp1}".
            if (matchCondition.IgnoreCase)
            {
                expr = "${" + builder.EmitTempVariable("TOUPPER \"" + expr + "\"") + "}";
                regex = "${" + builder.EmitTempVariable("TOUPPER \"" + regex + "\"") + "}";

            }
            return "\"" + expr + "\" MATCHES \"" + regex + "\"";

        }

        if (condition is BSPEngine.Condition.Equals equalityCondition)
        {
            if (equalityCondition.IgnoreCase)
            {
                var transformedValue =  builder.EmitTempVariable("TOUPPER \"" + ExpandVariables(equalityCondition.Expression) + "\"");
                // An expected value with '$' may name variables that are only known at CMake time,
                // so it is uppercased there; otherwise it is uppercased here with ToUpper.
                if (equalityCondition.ExpectedValue.Contains("$"))
                {
                    var transformedDesiredValue = builder.EmitTempVariable("TOUPPER \"" + ExpandVariables( equalityCondition.ExpectedValue) + "\"");
                    return "\"${" + transformedValue + "}\" STREQUAL \"${" + transformedDesiredValue + "}\"";
                }
                else
                    return "\"${" + transformedValue + "}\" STREQUAL \"" + equalityCondition.ExpectedValue.ToUpper() + "\"";
            }
            else
                return "\"" + ExpandVariables(equalityCondition.Expression) + "\" STREQUAL \"" + ExpandVariables( equalityCondition.ExpectedValue) + "\"";
        }

        if (condition is BSPEngine.Condition.ReferencesFramework frameworkCondition)
        {
            return DefinedFramework(frameworkCondition.FrameworkID);
        }

        // Unknown condition kinds produce marker text holding the condition's ToString instead of
        // a CMake expression.
        return string.Format("<INVALID CONDITION: {0}>", condition);
    }



    /// <summary>
    /// Expression refers to `_tmpN` variables that only the Helpers commands set, so those lines
    /// must be emitted before the expression is evaluated.
    /// </summary>
    public struct CompiledCondition
    {
        public readonly string Expression;
        private readonly string Helpers;

        internal CompiledCondition (string expr, CompilationContext helpers)
        {
            Expression = expr;
            Helpers = helpers.Build();
        }

        /// <summary>
        /// Null when the condition needed no helpers, because Build returns null for an empty
        /// builder; otherwise one command per non-empty line.
        /// </summary>
        public string[] Lines => Helpers?.Split(new char[]{ '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        public override string ToString()
        {
            return Expression;
        }
    }

    /// <summary>
    /// Each call gets a fresh context, so temp numbering restarts at `_tmp1` and names are unique
    /// only within one compiled condition.
    /// </summary>
    public static CompiledCondition Compile(Condition condition)
    {
        var builder = new CompilationContext();
        return new CompiledCondition(GenerateCMakeCondition(condition, builder), builder);
    }

    /// <summary>
    /// Matches `$$NAME$$` where NAME is non-empty and holds no '$'.
    /// </summary>
    static Regex ToolchainVarRegex = new Regex(@"\$\$([^\$]+)\$\$");

    public static string ConfigurationDefine(string contextVarName)
    {
        return "BSP_CONFIGURATION_" + contextVarName.Replace(":", "__");
    }

    /// <summary>
    /// Input without '$' is returned unchanged. "$$SYS:MCU_ID$$/x" becomes "${BSP_MCU}/x", and
    /// "$$a:b$$" becomes "${BSP_CONFIGURATION_a__b}".
    /// </summary>
    public static string ExpandVariables(string expression)
    {
        if (string.IsNullOrEmpty(expression) || expression.IndexOf('$') == -1)
            return expression;

        int prevEncountered = 0;
        var builder = new StringBuilder();
        foreach (Match match in ToolchainVarRegex.Matches(expression))
        {
            string name = match.Groups[1].ToString();
            string replacement;

            if (name.StartsWith("SYS:"))
            {
                replacement = name.Substring(4);
                if (replacement == "FAMILY_ID")
                    replacement = "BSP_MCU_FAMILY";
                else if (replacement == "MCU_ID")
                    replacement = "BSP_MCU";
                else if (replacement == "BSP_ROOT_FORWARD")
                    replacement = "BSP_ROOT";
            }
            else
                replacement = ConfigurationDefine(name);

            replacement = "${" + replacement + "}";

            // Text between the previous match and this one is copied through unchanged.
            int curMatchPos = match.Groups[0].Index;
            builder.Append(expression.Substring(prevEncountered, curMatchPos - prevEncountered));
            builder.Append(replacement);
            prevEncountered = curMatchPos + match.Groups[0].Length;
        }

        if (prevEncountered < expression.Length)
            builder.Append(expression.Substring(prevEncountered));

        // The `$(BSP_ROOT)` and `$(ToolchainDir)` forms are rewritten only after the `$$...$$`
        // tokens have been replaced.
        builder = builder.Replace("$(BSP_ROOT)", "${BSP_ROOT}");
        return builder.ToString().Replace("$(ToolchainDir)", "$ENV{TOOLCHAIN_ROOT}");
    }

    internal class CompilationContext
    {
        private StringBuilder Builder = new StringBuilder();
        private int GlobalTempCounter;

        internal string Build()
        {
            if (Builder.Length == 0)
                return null;

            return Builder.ToString();
        }

        /// <summary>
        /// Source "TOUPPER \"x\"" appends `string(TOUPPER "x" _tmp1)` and returns "_tmp1"; a
        /// filename is placed after the destination.
        /// </summary>
        public string EmitTempVariable(string source, string filename = null)
        {
            string dest = $"_tmp{++GlobalTempCounter}";
            var infile = "";
            if (!string.IsNullOrEmpty(filename))
                infile += " " + filename;

            Builder.Append("string(" + source + " " + dest + infile + ")\r\n");
            return dest;
        }
    }
}
