/*
 * Number editor formats: decimal (zero), hex with a prefix, or suffixed.
 */
using System;

namespace Dravidor.GUI.Portable.FilesAndLists
{
    public enum SimpleNumberEditorFormat
    {
        Decimal = 0,
        HexWithPrefix,
        Suffixed,
    }
}
