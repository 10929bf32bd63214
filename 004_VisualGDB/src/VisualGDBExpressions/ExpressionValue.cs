namespace VisualGDBExpressions
{
    /// <summary>
    /// The value of an evaluated expression, as the expression views and data breakpoints hold it.
    /// </summary>
    public abstract class ExpressionValue
    {
    }
}
