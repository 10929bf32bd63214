namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// The expression that names a pinned variable, in the source language it is written in.
    /// </summary>
    public class PinnedVariableExpression
    {
        public readonly string Expression;
        public readonly string Language;

        public PinnedVariableExpression(string expression, string language)
        {
            Expression = expression;
            Language = language;
        }

        /// <summary>
        /// Builds the expression of a member or cast of this one: {0} in the format stands for this
        /// expression, e.g. "{0}.count".
        /// </summary>
        public PinnedVariableExpression Derive(string format)
        {
            return new PinnedVariableExpression(string.Format(format, Expression), Language);
        }

        public override string ToString()
        {
            return Expression;
        }
    }
}
