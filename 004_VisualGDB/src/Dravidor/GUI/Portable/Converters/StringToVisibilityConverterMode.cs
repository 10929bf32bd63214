/*
 * Modes for a string-to-visibility converter: normal, inverted or list.
 */
using System.Collections.Generic;

namespace Dravidor.GUI.Portable.Converters
{
    public enum StringToVisibilityConverterMode
    {
        Normal,
        Inverted,
        List,
    }
}
