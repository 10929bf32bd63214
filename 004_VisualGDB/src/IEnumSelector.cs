/// <summary>
/// TEnum is limited to value types deriving from System.Enum, so only enum types can be selected
/// here.
/// </summary>
public interface IEnumSelector<TEnum> : IOptionSource where TEnum : struct, System.Enum
{
    TEnum Value { get; }
}
