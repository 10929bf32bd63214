namespace VisualGDBExpressions
{
    /// <summary>
    /// A node that stands for no expression of the program: a "[Raw View]" entry, a visualizer's
    /// synthetic item or an error placeholder. It shows a fixed text and children and cannot be
    /// changed.
    /// </summary>
    public class VirtualExpressionNode : IExpression
    {
        readonly string _Name;
        readonly string _ValueText;

        /// <summary>
        /// Shown instead of the text given to the constructor when set.
        /// </summary>
        public ExpressionValue FixedValue;
        /// <summary>
        /// The text for the string viewers; none when null.
        /// </summary>
        public string RawStringValue;
        public IExpressionChildProvider FixedChildren;

        public VirtualExpressionNode(string name, string valueText, IExpressionChildProvider children)
        {
            _Name = name;
            _ValueText = valueText;
            FixedChildren = children;
        }

        public string ShortName => _Name;
        public string Type => "";

        public bool HasRawStringValue => RawStringValue != null;

        public string GetRawStringValue(ExpressionValue value)
        {
            return RawStringValue;
        }

        public bool IsArray => false;
        public bool IsPointer => false;
        public bool IsCharacterArray => false;
        public int Size => 0;

        public ExpressionValue Value => FixedValue ?? new ExpressionValue.Custom(_ValueText);
        public IExpressionChildProvider Children => FixedChildren;

        public AccessType AccessType => AccessType.NA;
        public DataOrCode DataOrCode => DataOrCode.Fake;

        public string TryGetFullName()
        {
            return null;
        }

        public string FullNameForEvaluator => null;

        public bool TrySetValue(string value, out string error)
        {
            error = _Name + " is not a value of the program";
            return false;
        }

        public override string ToString()
        {
            return _Name;
        }
    }
}
