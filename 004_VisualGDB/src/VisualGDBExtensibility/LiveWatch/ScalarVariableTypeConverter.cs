/*
 * Maps each fixed-width scalar kind to its byte count in target memory: 1 for the 8-bit kinds, and
 * 2, 4 or 8 for the wider integer, float and fixed-point kinds. Callers go through the shared
 * Instance, and the lookup keeps no state.
 */
using System;

namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// Tells the size of each scalar type in target memory.
    /// </summary>
    public class ScalarVariableTypeConverter
    {
        /// <summary>
        /// A single shared object is enough, since GetTypeSizeInBytes reads no state and every
        /// caller can use it.
        /// </summary>
        public static readonly ScalarVariableTypeConverter Instance = new ScalarVariableTypeConverter();

        /// <summary>
        /// Throws for the types that have no size of their own (Unknown, Void, Undefined).
        /// </summary>
        public int GetTypeSizeInBytes(ScalarVariableType type)
        {
            switch (type)
            {
                case ScalarVariableType.Bool8:
                case ScalarVariableType.SignedInteger8:
                case ScalarVariableType.UnsignedInteger8:
                    return 1;
                case ScalarVariableType.SignedInteger16:
                case ScalarVariableType.UnsignedInteger16:
                case ScalarVariableType.FixedPoint16:
                    return 2;
                case ScalarVariableType.SignedInteger32:
                case ScalarVariableType.UnsignedInteger32:
                case ScalarVariableType.Float32:
                case ScalarVariableType.FixedPoint32:
                    return 4;
                case ScalarVariableType.SignedInteger64:
                case ScalarVariableType.UnsignedInteger64:
                case ScalarVariableType.Float64:
                case ScalarVariableType.FixedPoint64:
                    return 8;
                // Besides the three sizeless kinds, any integer cast to the enum that names no
                // member, e.g. (ScalarVariableType)99, also throws here.
                default:
                    throw new ArgumentException("Scalar type " + type + " has no fixed size");
            }
        }
    }
}
