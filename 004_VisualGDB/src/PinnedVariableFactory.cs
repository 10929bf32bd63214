/*
 * Builds scalar IPinnedVariable objects for a fixed memory address and scalar type. Create passes
 * every argument to the private ScalarPinnedVariable, which works out its byte size from the type
 * once in its constructor and keeps all values in readonly fields afterwards. When no friendly
 * name or expression is given, both fall back to the address written as zero-padded lowercase hex.
 * The variable has no children, Refresh does nothing, and both type-name properties return empty
 * instances.
 */
using System;
using VisualGDB.GUI.Portable.Analysis;
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;

internal class PinnedVariableFactory
{
    public static IPinnedVariable Create(ulong address, ScalarVariableType type, string friendlyName = null, string expression = null, string language = null)
    {
        return new ScalarPinnedVariable(address, type, friendlyName, expression, language);
    }

    private class ScalarPinnedVariable : IPinnedVariable
    {
        private readonly ulong address;
        private readonly int size;
        private readonly ScalarVariableType type;
        private readonly PinnedVariableExpression expression;
        private readonly FileAndLine sourceLocation;
        private readonly string hti;

        public ScalarPinnedVariable(ulong address, ScalarVariableType type, string friendlyName, string expression, string language)
        {
            this.address = address;
            this.type = type;
            // The size is looked up only here, so Size always matches the type given at
            // construction.
            this.size = ScalarVariableTypeConverter.Instance.GetTypeSizeInBytes(type);
            // Reads Address, which returns the field set above, so address must be assigned first.
            // For example, 0x2000010 becomes "0x02000010"; x8 sets only a minimum width, so
            // addresses above 32 bits print more digits.
            this.hti = friendlyName ?? string.Format("0x{0:x8}", Address);
            // The expression text falls back to the same hex string, and the language is passed on
            // as given.
            this.expression = new PinnedVariableExpression(expression ?? string.Format("0x{0:x8}", Address), language);
        }

        public ulong Address
        {
            get 
            {
                return address;
            }
        }

        public int Size
        {
            get 
            {
                return size;
            }
        }

        public PinnedVariableTypeName TypeName
        {
            get
            {
                // Returns a new empty name on each call; RawType does the same.
                return new PinnedVariableTypeName();
            }
        }

        public string UserFriendlyName
        {
            get 
            {
                return hti;
            }
        }

        public PinnedVariableType Type
        {
            get 
            {
                return PinnedVariableType.Scalar;
            }
        }

        public ScalarVariableType Subtype
        {
            get 
            {
                return type;
            }
        }

        public PinnedVariableExpression Expression
        {
            get 
            {
                return expression;
            }
        }

        public FileAndLine SourceLocation
        {
            get 
            {
                return sourceLocation;
            }
        }

        public PinnedVariableTypeName RawType
        {
            get
            {
                return new PinnedVariableTypeName();
            }
        }

        public void Refresh()
        {
        }

        public IPinnedVariable[] LookupChildren(ulong address)
        {
            // Returns an empty array for any address.
            return new IPinnedVariable[0];
        }

        public IPinnedVariable LookupSpecificChild(string friendlyName, ulong offset = 0, bool allowCreate = false)
        {
            // Asking for a child to be created throws, while a plain lookup just finds nothing and
            // returns null.
            if(allowCreate)
                throw new Exception("Synthetic pinned variables do not support children");

            return null;
        }
    }
}
