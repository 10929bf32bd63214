/*
 * Presents a named set of registers as an IExpression, so the expression-property code can show it
 * as an expandable node whose value is just the group name. Registers are added through
 * AddRegister, and each read of Children wraps the current list in a new StaticChildProvider. Each
 * RegisterValue returns its stored text, raises ValueChanged on every Value read, and writes new
 * values through the owning StackFrameProperties using "$name" as the expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDBExpressions;

class RegisterGroup : IExpression
{
    public readonly string name;
    public readonly StackFrameProperties owner;

    public readonly List<RegisterValue> registers = new List<RegisterValue>();

    public RegisterGroup(string name, StackFrameProperties owner)
    {
        this.name = name;
        this.owner = owner;
    }

    public int RegisterCount
    {
        get
        {
            return registers.Count;
        }
    }

    /// <summary>
    /// Every register shares the group's owner as its writer. The handler is attached before the
    /// register is listed, so even the first Value read raises it.
    /// </summary>
    public void AddRegister(string registerName, string value, EventHandler valueChanged)
    {
        RegisterValue register = new RegisterValue(registerName, value, owner);
        register.ValueChanged += valueChanged;
        registers.Add(register);
    }

    public string ShortName
    {
        get
        {
            return name;
        }
    }

    public string Type
    {
        get
        {
            return "Register group";
        }
    }

    public bool HasRawStringValue
    {
        get
        {
            return false;
        }
    }

    public string GetRawStringValue(ExpressionValue value)
    {
        return null;
    }

    public bool IsArray
    {
        get
        {
            return false;
        }
    }

    public bool IsPointer
    {
        get
        {
            return false;
        }
    }

    public bool IsCharacterArray
    {
        get
        {
            return false;
        }
    }

    public int Size
    {
        get
        {
            return 0;
        }
    }

    public ExpressionValue Value
    {
        get
        {
            return new ExpressionValue.Custom(name);
        }
    }

    public IExpressionChildProvider Children
    {
        get
        {
            // A new list is built on each read, so registers added later show up the next time
            // Children is read.
            return new StaticChildProvider(registers.Cast<IExpression>().ToList());
        }
    }

    public AccessType AccessType
    {
        get
        {
            return AccessType.NA;
        }
    }

    public DataOrCode DataOrCode
    {
        get
        {
            return DataOrCode.Data;
        }
    }

    /// <summary>
    /// Null makes ExpressionProperty build the full name itself through NameBuilder.
    /// </summary>
    public string TryGetFullName()
    {
        return null;
    }

    public string FullNameForEvaluator { get { return null; } }

    /// <summary>
    /// Always refused; only the individual registers can be written.
    /// </summary>
    public bool TrySetValue(string value, out string error)
    {
        error = "Cannot set a value of a register group";
        return false;
    }

    public class RegisterValue : IExpression
    {
        public event EventHandler ValueChanged;

        public readonly string name;
        /// <summary>
        /// Public and mutable. Value reads it on each call, so assigning it changes the next
        /// displayed value.
        /// </summary>
        public string valueText;
        public StackFrameProperties writer;

        public RegisterValue(string name, string valueText, StackFrameProperties writer)
        {
            this.name = name;
            this.valueText = valueText;
            this.writer = writer;
        }

        public string ShortName
        {
            get
            {
                return name;
            }
        }

        public override string ToString()
        {
            return name;
        }

        public string Type
        {
            get
            {
                return "";
            }
        }

        public bool HasRawStringValue
        {
            get
            {
                return false;
            }
        }

        public string GetRawStringValue(ExpressionValue value)
        {
            return null;
        }

        public bool IsArray
        {
            get
            {
                return false;
            }
        }

        public bool IsPointer
        {
            get
            {
                return false;
            }
        }

        public bool IsCharacterArray
        {
            get
            {
                return false;
            }
        }

        public int Size
        {
            get
            {
                return 0;
            }
        }

        public ExpressionValue Value
        {
            get
            {
                // Raised before the value object is built. A handler receives this register as
                // sender and can update valueText in time for this read.
                if (ValueChanged != null)
                    ValueChanged(this, EventArgs.Empty);

                return new ExpressionValue.Custom(valueText);
            }
        }

        public IExpressionChildProvider Children
        {
            get
            {
                // A leaf: this returns null rather than an empty provider.
                return null;
            }
        }

        public AccessType AccessType
        {
            get
            {
                return AccessType.NA;
            }
        }

        public DataOrCode DataOrCode
        {
            get
            {
                return DataOrCode.Data;
            }
        }

        public string TryGetFullName()
        {
            return FullNameForEvaluator;
        }

        /// <summary>
        /// Register names get a "$" prefix, so "pc" becomes "$pc". TryGetFullName and TrySetValue
        /// both use this form.
        /// </summary>
        public string FullNameForEvaluator { get { return "$" + name; } }

        public bool TrySetValue(string value, out string error)
        {
            // Exceptions from the write become the error text and a false return instead of
            // propagating.
            try
            {
                writer.SetExpressionValue(TryGetFullName(), value);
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
