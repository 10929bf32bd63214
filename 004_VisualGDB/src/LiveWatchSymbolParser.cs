/*
 * Defines a pinned live-watch enum variable that converts the enum type's value list into
 * SimpleEnumValue entries once, at construction.
 */
using System;
using MeldeTia.Tools;
using VisualGDBExtensibility.LiveWatch;

public partial class LiveWatchSymbolParser : ILiveSymbolParser, s62, IDisposable, mx1
{
    private class PinnedEnumVariable : j, IPinnedEnumVariable, IPinnedVariable
    {
        SimpleEnumValue[] m_EnumValues;

        public PinnedEnumVariable(mx1 source, PinnedVariableExpression expression, ulong address, ee3.y enumType, ee3.x valueType, h context)
            : base(source, expression, address, valueType, context)
        {
            // If enumType.e is null, the null-conditional leaves m_EnumValues null, so EnumValues
            // returns null rather than an empty array.
            m_EnumValues = enumType.e?.ArraySelect(x => new SimpleEnumValue(x.a, x.b));
        }

        public SimpleEnumValue[] EnumValues => m_EnumValues;
    }
}
