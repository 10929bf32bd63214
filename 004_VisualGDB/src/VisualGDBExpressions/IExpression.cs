namespace VisualGDBExpressions
{
    /// <summary>
    /// One node of an expression view (watch, locals, registers): its name, type, value and the
    /// provider of its children. The debug engines show it; each debugger back end implements it.
    /// </summary>
    public interface IExpression
    {
        string ShortName { get; }
        string Type { get; }

        bool HasRawStringValue { get; }
        /// <summary>
        /// The text of a string value without quotes and escapes, for the string viewers.
        /// </summary>
        string GetRawStringValue(ExpressionValue value);

        bool IsArray { get; }
        bool IsPointer { get; }
        bool IsCharacterArray { get; }
        /// <summary>
        /// Size of the value in bytes, 0 when unknown.
        /// </summary>
        int Size { get; }

        ExpressionValue Value { get; }
        /// <summary>
        /// Null when the expression has no children.
        /// </summary>
        IExpressionChildProvider Children { get; }

        AccessType AccessType { get; }
        DataOrCode DataOrCode { get; }

        /// <summary>
        /// The expression that evaluates to this node from the frame it was created in, or null
        /// when there is none (a group node, a synthetic child).
        /// </summary>
        string TryGetFullName();
        string FullNameForEvaluator { get; }

        bool TrySetValue(string value, out string error);
    }
}
