namespace VisualGDBExpressions
{
    /// <summary>
    /// Evaluates expressions in one stack frame of a debugged program.
    /// </summary>
    public interface IExpressionEvaluator
    {
        /// <summary>
        /// An expression node for the views, or null when the debugger cannot evaluate it.
        /// </summary>
        IExpression CreateExpression(string expression, bool asDataExpression = false);

        /// <summary>
        /// The value of the expression read as the given type (its own type when null), or null.
        /// </summary>
        ExpressionValue EvaluateExpression(string expression, string type);

        /// <summary>
        /// The value of an expression over a member or element of <paramref name="parent"/>.
        /// </summary>
        ExpressionValue EvaluateSubExpression(IExpression parent, string subExpression, string type);

        /// <summary>
        /// The zero-terminated string at the address, or null when it cannot be read.
        /// </summary>
        string ExamineMemoryAsString(ulong address, BasicStringFormat format);
    }
}
