/*
 * Presents a named group of registers as an IExpression, so the expression views show it as an
 * expandable node whose children are the registers. The group's own value is just its name, it
 * cannot be assigned, and it builds a fresh child provider over its register list on each access.
 * Each RegisterExpression holds the raw text it was created with, raises Changed whenever its
 * Value is read, and writes new values through the stack frame under the name '$' plus the
 * register name.
 */
using System;
using System.Collections.Generic;
using VisualGDBExpressions;
using System.Linq;

class RegisterGroup: IExpression
{
    public readonly string name;
    public readonly DebugStackFrame registerSource;
    /// <summary>
    /// Filled by AddRegister in call order and exposed as the group's children.
    /// </summary>
    public readonly List<RegisterExpression> children = new List<RegisterExpression>();

    public RegisterGroup(string name, DebugStackFrame registerSource)
    {
        this.name = name;
        this.registerSource = registerSource;
    }

    public int ChildCount
    {
        get { return children.Count; }
    }

    /// <summary>
    /// Each new register shares the group's stack frame and has onEvaluated subscribed, so that
    /// handler fires whenever the register's Value is read.
    /// </summary>
    public void AddRegister(string name, string value, EventHandler onEvaluated)
    {
        RegisterExpression r = new RegisterExpression(name, value, registerSource);
        r.Changed += onEvaluated;
        children.Add(r);
    }

    public string ShortName
    {
        get { return name; }
    }

    public string Type
    {
        get { return "Register group"; }
    }

    public bool HasRawStringValue
    {
        get { return false; }
    }

    public string GetRawStringValue(ExpressionValue value)
    {
        return null;
    }

    public bool IsArray
    {
        get { return false; }
    }

    public bool IsPointer
    {
        get { return false; }
    }

    public bool IsCharacterArray
    {
        get { return false; }
    }

    public int Size
    {
        get { return 0; }
    }

    public ExpressionValue Value
    {
        get { return new ExpressionValue.Custom(name); }
    }

    public IExpressionChildProvider Children
    {
        // A new provider is built over a copied list on every access, so registers added later
        // appear on the next read.
        get { return new StaticChildProvider(children.Cast<IExpression>().ToList()); }
    }

    public AccessType AccessType
    {
        get { return 0; }
    }

    public DataOrCode DataOrCode
    {
        get { return 0; }
    }

    /// <summary>
    /// Returning null makes ExpressionProperty fall back to building the name from its parent.
    /// </summary>
    public string TryGetFullName()
    {
        return null;
    }

    public string FullNameForEvaluator
    {
        get { return null; }
    }

    public bool TrySetValue(string value, out string error)
    {
        error = "Cannot set a value of a register group";
        return false;
    }

    public class RegisterExpression : IExpression
    {
        public event EventHandler Changed;
        public readonly string registerName;
        /// <summary>
        /// Text value shown as given; it is not re-read from the target here.
        /// </summary>
        public string rawValue;
        public DebugStackFrame source;

        public RegisterExpression(string name, string value, DebugStackFrame s)
        {
            registerName = name;
            rawValue = value;
            source = s;
        }

        public string ShortName
        {
            get { return registerName; }
        }

        public override string ToString()
        {
            return registerName;
        }

        public string Type
        {
            get { return ""; }
        }

        public bool HasRawStringValue
        {
            get { return false; }
        }

        public string GetRawStringValue(ExpressionValue value)
        {
            return null;
        }

        public bool IsArray
        {
            get { return false; }
        }

        public bool IsPointer
        {
            get { return false; }
        }

        public bool IsCharacterArray
        {
            get { return false; }
        }

        public int Size
        {
            get { return 0; }
        }

        public ExpressionValue Value
        {
            get { 
                // Every read raises Changed before returning, so the subscribed handler is
                // notified on each access.
                if (Changed != null)
                    Changed(this, EventArgs.Empty);
                return new ExpressionValue.Custom(rawValue);
            }
        }

        public IExpressionChildProvider Children
        {
            get { return null; }
        }

        public AccessType AccessType
        {
            get { return 0; }
        }

        public DataOrCode DataOrCode
        {
            get { return 0; }
        }

        public string TryGetFullName()
        {
            return FullNameForEvaluator;
        }

        public string FullNameForEvaluator
        {
            // Example: register r0 is addressed as $r0.
            get { return "$" + registerName; }
        }

        public bool TrySetValue(string format, out string error)
        {
            // Exceptions from SetSymbol become a false return carrying the exception message;
            // rawValue is not updated on success.
            try
            {
                source.SetSymbol(TryGetFullName(), format);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

}
