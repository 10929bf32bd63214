namespace VisualGDBExpressions
{
    /// <summary>
    /// A node that stands for no expression of the program: a "[Raw View]" entry or an error
    /// placeholder. It shows a fixed text and cannot be changed.
    /// </summary>
    public class VirtualExpressionNode : IExpression
    {
        readonly string _Name;
        readonly string _ValueText;
        readonly IExpressionChildProvider _Children;

        /// <summary>
        /// Shown instead of the text given to the constructor when set.
        /// </summary>
        public ExpressionValue FixedValue;

        public VirtualExpressionNode(string name, string valueText, IExpressionChildProvider children)
        {
            _Name = name;
            _ValueText = valueText;
            _Children = children;
        }

        public string ShortName => _Name;
        public string Type => "";

        public bool HasRawStringValue => false;

        public string GetRawStringValue(ExpressionValue value)
        {
            return null;
        }

        public bool IsArray => false;
        public bool IsPointer => false;
        public bool IsCharacterArray => false;
        public int Size => 0;

        public ExpressionValue Value => FixedValue ?? new ExpressionValue.Custom(_ValueText);
        public IExpressionChildProvider Children => _Children;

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
