/*
 * Title modes for action editors: Normal, or CheckBox.
 */
using VisualGDB.GUI.Portable;

namespace VisualGDB.GUI.Portable.Common.ActionEditors
{
    public enum TitleModeEnum
    {
        Normal,
        CheckBox
    }
}
