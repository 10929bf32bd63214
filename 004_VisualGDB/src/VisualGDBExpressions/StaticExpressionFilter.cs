/*
 * Wraps an existing expression node and lets a visualizer replace its name, value, raw string or
 * children. Each public override field is read on every access, so setting it later changes what
 * the views see; any part left null falls through to the wrapped expression.
 */
namespace VisualGDBExpressions
{
    /// <summary>
    /// Shows an expression with some of its parts replaced (a visualizer's display string, its
    /// children, a name such as "[3]"); everything not replaced comes from the expression itself.
    /// </summary>
    public class StaticExpressionFilter : IExpression
    {
        /// <summary>
        /// Every member that is not overridden reads this, so it must not be null.
        /// </summary>
        readonly IExpression _Expression;

        /// <summary>
        /// A null override shows the wrapped expression's own part; setting an override back to
        /// null restores it.
        /// </summary>
        public string ShortNameOverride;
        public ExpressionValue ValueOverride;
        public string RawStringValueOverride;
        public IExpressionChildProvider ChildrenOverride;

        public StaticExpressionFilter(IExpression expression)
        {
            _Expression = expression;
        }

        public string ShortName => ShortNameOverride ?? _Expression.ShortName;
        public string Type => _Expression.Type;

        /// <summary>
        /// True when only the override is set, even if the wrapped expression has no raw string.
        /// </summary>
        public bool HasRawStringValue => RawStringValueOverride != null || _Expression.HasRawStringValue;

        public string GetRawStringValue(ExpressionValue value)
        {
            return RawStringValueOverride ?? _Expression.GetRawStringValue(value);
        }

        public bool IsArray => _Expression.IsArray;
        public bool IsPointer => _Expression.IsPointer;
        public bool IsCharacterArray => _Expression.IsCharacterArray;
        public int Size => _Expression.Size;

        public ExpressionValue Value => ValueOverride ?? _Expression.Value;
        public IExpressionChildProvider Children => ChildrenOverride ?? _Expression.Children;

        public AccessType AccessType => _Expression.AccessType;
        public DataOrCode DataOrCode => _Expression.DataOrCode;

        public string TryGetFullName()
        {
            return _Expression.TryGetFullName();
        }

        public string FullNameForEvaluator => _Expression.FullNameForEvaluator;

        /// <summary>
        /// The write goes to the wrapped expression, but while ValueOverride is set, Value keeps
        /// returning that override rather than the new value.
        /// </summary>
        public bool TrySetValue(string value, out string error)
        {
            return _Expression.TrySetValue(value, out error);
        }

        public override string ToString()
        {
            return ShortName;
        }
    }
}
