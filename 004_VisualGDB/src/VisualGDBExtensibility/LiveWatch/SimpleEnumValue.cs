/*
 * Pairs an enumeration member's name with its numeric value, widened to a long; ToString returns
 * only the name.
 */
namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// A named value of an enumeration.
    /// </summary>
    public struct SimpleEnumValue
    {
        public readonly string Name;
        public readonly long Value;

        public SimpleEnumValue(string name, long value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
