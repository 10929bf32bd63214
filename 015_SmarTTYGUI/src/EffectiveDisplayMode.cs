/*
 * The ways data can be shown: as text, as hex, or both.
 */
namespace SmarTTY.GUI
{
    public enum EffectiveDisplayMode
    {
        Text,
        Hex,
        Both
    }
}
