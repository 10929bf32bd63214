using System.Collections.Generic;

namespace CppEngine.Statements
{
    /// <summary>
    /// Checks a regrouped item list of a statement header.
    /// </summary>
    public static class Validator
    {
        /// <summary>
        /// Valid when no item is missing and no '&lt;' or '&gt;' was left outside a group.
        /// </summary>
        public static bool IsValid(List<SpacingRuleBase> rules)
        {
            foreach (var rule in rules)
            {
                if (rule == null)
                    return false;
                if (rule is OperatorSpacingRule && (rule.FirstToken.Value == "<" || rule.FirstToken.Value == ">"))
                    return false;
            }
            return true;
        }
    }
}
