/*
 * Flag bits for Alt, Control, Shift and Meta, so Control plus Shift is 6.
 */
using System;

namespace Dravidor.ObjectSystem.Keyboard
{
    [Flags]
    public enum PortableKeyModifiers
    {
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Meta = 8,
    }
}
