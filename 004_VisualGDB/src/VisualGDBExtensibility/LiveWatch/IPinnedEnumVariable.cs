namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// A variable of an enumeration type, with the enumeration's named values (null when the debug
    /// information lists none).
    /// </summary>
    public interface IPinnedEnumVariable : IPinnedVariable
    {
        SimpleEnumValue[] EnumValues { get; }
    }
}
