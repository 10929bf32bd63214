using System;
using System.Collections.Generic;
using System.Text;
using VisualGDBExpressions;

/// <summary>
/// Evaluates expressions in one frame of a thread of a GDB session. Expressions become GDB
/// variable objects, so that their children are listed and their values assigned by GDB itself.
/// </summary>
public class ProgramExpressionEvaluator : IExpressionEvaluator
{
    readonly GdbSession2 _Session;
    readonly int _ThreadId;
    readonly int _Frame;
    readonly CTypeParser _TypeParser = new CTypeParser();

    /// <summary>
    /// Thread and frame -1 stand for the ones GDB has selected.
    /// </summary>
    public ProgramExpressionEvaluator(GdbSession2 session, int threadId, int frame)
    {
        _Session = session;
        _ThreadId = threadId;
        _Frame = frame;
    }

    /// <summary>
    /// Null when GDB cannot create a variable object for the expression.
    /// </summary>
    public IExpression CreateExpression(string expression, bool asDataExpression = false)
    {
        string error;
        GdbSession2.VariableObject variable = _Session.RunCommandByKind(expression, _ThreadId, _Frame, out error);
        if (variable == null)
            return null;
        return new VariableExpression(this, variable, true, AccessType.NA);
    }

    /// <summary>
    /// An expression typed in the IDE's watch or immediate window; the preprocessor (the language
    /// service resolving the names in it) may rewrite it first. The radix and format specifier
    /// only change how the value is shown, which the view does.
    /// </summary>
    public IExpression ParseExpression(string text, int radix, string formatSpecifier, Func<string, string> preprocessor)
    {
        return CreateExpression(preprocessor?.Invoke(text) ?? text);
    }

    /// <summary>
    /// Assigns the value to the expression in this frame; throws with GDB's error when it cannot.
    /// </summary>
    public void SetExpressionValue(string expression, string value)
    {
        IExpression target = CreateExpression(expression) ?? throw new Exception("Cannot evaluate " + expression);
        string error;
        if (!target.TrySetValue(value, out error))
            throw new Exception(error ?? "Cannot assign " + value + " to " + expression);
    }

    /// <summary>
    /// The locals and arguments of the frame; null when GDB cannot list them.
    /// </summary>
    public List<IExpression> GetLocals()
    {
        List<GdbSession2.VariableObject> variables = _Session.ListLocals(_ThreadId, _Frame);
        if (variables == null)
            return null;
        List<IExpression> result = new List<IExpression>();
        foreach (var variable in variables)
            result.Add(new VariableExpression(this, variable, true, AccessType.NA));
        return result;
    }

    /// <summary>
    /// The registers of the frame for the IDE's Registers window, their values in the radix (10 or
    /// 16; any other radix gives hexadecimal).
    /// </summary>
    public EvaluationResult GetLocals(int radix)
    {
        return new EvaluationResult(_Session.GetRegisterValuesForThread(_ThreadId, _Frame, radix));
    }

    public ExpressionValue EvaluateExpression(string expression, string type)
    {
        if (!_Session.VersionInfo.IsLldb)
            expression = expression.Replace("\"", "\\\"");
        string text = _Session.EvaluateExpression(expression, _ThreadId, _Frame, false);
        if (text == null)
            return null;
        return ExpressionEvaluatorHelper.ChangeType(text, type == null ? null : ParseType(type), _Session.PrimitiveTypes.PointerSize);
    }

    /// <summary>
    /// The sub-expression continues the parent's own expression: "->next", ".x" or "[3]".
    /// </summary>
    public ExpressionValue EvaluateSubExpression(IExpression parent, string subExpression, string type)
    {
        string parentName = parent?.FullNameForEvaluator;
        if (parentName == null)
            return null;
        return EvaluateExpression("(" + parentName + ")" + subExpression, type);
    }

    /// <summary>
    /// Reads memory until the terminating zero character, at most 64 KB. A read that fails is
    /// tried again with smaller pieces, so that a string that ends just before unreadable memory is
    /// still found.
    /// </summary>
    public string ExamineMemoryAsString(ulong address, BasicStringFormat format)
    {
        const int MaxSize = 65536;
        int charSize = format == BasicStringFormat.UTF16 ? 2 : format == BasicStringFormat.UTF32 ? 4 : 1;
        int chunkSize = 256;
        List<byte> bytes = new List<byte>();
        bool terminated = false;
        while (!terminated && bytes.Count < MaxSize)
        {
            uint done;
            byte[] chunk = _Session.ReadMemory(address + (ulong)bytes.Count, chunkSize, out done);
            if (chunk == null || chunk.Length < charSize)
            {
                if (chunkSize > charSize)
                {
                    chunkSize = Math.Max(charSize, chunkSize / 4);
                    continue;
                }
                if (bytes.Count == 0)
                    return null;
                break;
            }

            for (int i = 0; i + charSize <= chunk.Length; i += charSize)
            {
                bool zero = true;
                for (int j = 0; j < charSize; j++)
                    zero &= chunk[i + j] == 0;
                if (zero)
                {
                    terminated = true;
                    break;
                }
                for (int j = 0; j < charSize; j++)
                    bytes.Add(chunk[i + j]);
            }
        }

        byte[] data = bytes.ToArray();
        switch (format)
        {
            case BasicStringFormat.UTF8:
                return Encoding.UTF8.GetString(data);
            case BasicStringFormat.UTF16:
                return Encoding.Unicode.GetString(data);
            case BasicStringFormat.UTF32:
                return Encoding.UTF32.GetString(data);
            default:
                return Encoding.Default.GetString(data);
        }
    }

    CTypeParser.TypeDescriptor ParseType(string type)
    {
        return _TypeParser.Parse(type, _Session.PrimitiveTypes);
    }

    /// <summary>
    /// A GDB variable object shown as an expression node.
    /// </summary>
    class VariableExpression : IExpression
    {
        readonly ProgramExpressionEvaluator _Owner;
        readonly GdbSession2.VariableObject _Variable;
        readonly bool _IsRoot;
        readonly AccessType _AccessType;
        CTypeParser.TypeDescriptor _Descriptor;
        int? _Size;
        string _FullName;
        bool _FullNameQueried;
        IExpressionChildProvider _Children;

        public VariableExpression(ProgramExpressionEvaluator owner, GdbSession2.VariableObject variable, bool isRoot, AccessType accessType)
        {
            _Owner = owner;
            _Variable = variable;
            _IsRoot = isRoot;
            _AccessType = accessType;
        }

        GdbSession2 Session => _Owner._Session;

        CTypeParser.TypeDescriptor Descriptor
        {
            get
            {
                if (_Descriptor == null)
                    _Descriptor = _Owner.ParseType(Type);
                return _Descriptor;
            }
        }

        public string ShortName => _Variable.Expression;
        public string Type => Session.GetVariableType(_Variable);

        public bool IsArray => Descriptor is CTypeParser.TypeDescriptor.ArrayType;
        public bool IsPointer => Descriptor is CTypeParser.TypeDescriptor.PointerType;

        public bool IsCharacterArray
        {
            get
            {
                var array = Descriptor as CTypeParser.TypeDescriptor.ArrayType;
                return array != null && (array.ElementKind == CTypeParser.TypeDescriptor.PrimitiveKind.Char || array.ElementKind == CTypeParser.TypeDescriptor.PrimitiveKind.WideChar);
            }
        }

        /// <summary>
        /// Strings are character arrays and pointers to characters.
        /// </summary>
        public bool HasRawStringValue
        {
            get
            {
                var pointer = Descriptor as CTypeParser.TypeDescriptor.PointerType;
                return IsCharacterArray || (pointer != null && (pointer.Target == CTypeParser.TypeDescriptor.PrimitiveKind.Char || pointer.Target == CTypeParser.TypeDescriptor.PrimitiveKind.WideChar));
            }
        }

        /// <summary>
        /// The first string literal in the value's text, without its quotes and escapes.
        /// </summary>
        public string GetRawStringValue(ExpressionValue value)
        {
            string text = value?.ToString();
            int quote = text == null ? -1 : text.IndexOf('"');
            if (quote == -1)
                return null;
            return KeyValueSplitter.Unescape(text.Substring(quote));
        }

        public int Size
        {
            get
            {
                if (!_Size.HasValue)
                {
                    if (Descriptor is CTypeParser.TypeDescriptor.ScalarType scalar)
                        _Size = scalar.Size;
                    else if (Descriptor is CTypeParser.TypeDescriptor.PointerType pointer)
                        _Size = pointer.Qualifiers;
                    else if (Descriptor is CTypeParser.TypeDescriptor.FloatType floating)
                        _Size = floating.Size;
                    else
                        _Size = Type == null ? 0 : Math.Max(0, Session.GetTypeSize(Type));
                }
                return _Size.Value;
            }
        }

        public ExpressionValue Value => ExpressionEvaluatorHelper.ChangeType(Session.GetVariableValue(_Variable), Descriptor, Session.PrimitiveTypes.PointerSize);

        /// <summary>
        /// Null for a value without children; the count is asked from GDB when the variable object
        /// did not report it.
        /// </summary>
        public IExpressionChildProvider Children
        {
            get
            {
                if (_Children == null && Session.FetchChildren(_Variable).ChildCount > 0)
                    _Children = new VariableChildProvider(_Owner, _Variable);
                return _Children;
            }
        }

        public AccessType AccessType => _AccessType;

        /// <summary>
        /// Functions and function pointers ("int (*)(int)") are code; a function pointer that is
        /// set is told apart from a null one.
        /// </summary>
        public DataOrCode DataOrCode
        {
            get
            {
                string type = Type;
                if (type == null || !type.TrimEnd().EndsWith(")"))
                    return DataOrCode.Data;
                return (Value as ExpressionValue.Integral)?.Value > 0 ? DataOrCode.CodeWithNonNullAddress : DataOrCode.Code;
            }
        }

        /// <summary>
        /// A root is its own expression; GDB works out the path of a child. The access-section
        /// nodes of C++ classes have none.
        /// </summary>
        public string TryGetFullName()
        {
            if (_IsRoot)
                return _Variable.Expression;
            if (!_FullNameQueried)
            {
                _FullName = Session.GetVariablePath(_Variable);
                _FullNameQueried = true;
            }
            return _FullName;
        }

        public string FullNameForEvaluator => TryGetFullName();

        /// <summary>
        /// The value is read again from GDB after a successful assignment.
        /// </summary>
        public bool TrySetValue(string value, out string error)
        {
            if (!Session.TryAssignValue(_Variable, value, out error))
                return false;
            _Variable.Info.Value = null;
            return true;
        }

        public override string ToString()
        {
            return ShortName;
        }
    }

    /// <summary>
    /// The children of a variable object, listed by GDB a range at a time. The children of a C++
    /// access section ("private") take its access type.
    /// </summary>
    class VariableChildProvider : IExpressionChildProvider
    {
        readonly ProgramExpressionEvaluator _Owner;
        readonly GdbSession2.VariableObject _Variable;
        readonly AccessType _ChildAccess;

        public VariableChildProvider(ProgramExpressionEvaluator owner, GdbSession2.VariableObject variable)
        {
            _Owner = owner;
            _Variable = variable;
            if (variable.IsSynthetic)
                _ChildAccess = variable.Expression == "private" ? AccessType.Private : variable.Expression == "protected" ? AccessType.Protected : AccessType.Public;
            else
                _ChildAccess = AccessType.NA;
        }

        public bool ChildrenAvailable => true;

        public ExpressionChildRange QueryChildren(int firstChild, int childCount)
        {
            int start = firstChild;
            List<GdbSession2.VariableObject> children = _Owner._Session.ListChildren(_Variable, ref start, childCount);
            if (children == null)
                return null;

            // Without range support GDB lists all children from the first one.
            var range = new ExpressionChildRange { FirstChildIndex = start, Children = new List<IExpression>() };
            foreach (var child in children)
                range.Children.Add(new VariableExpression(_Owner, child, false, _ChildAccess));
            return range;
        }

        public int QueryChildrenCount(out ExpressionChildRange optionalChildren)
        {
            optionalChildren = null;
            return Math.Max(0, _Owner._Session.FetchChildren(_Variable).ChildCount);
        }
    }
}
