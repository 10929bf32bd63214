/*
 * Title styles for settings controls: plain text or a check box.
 */
namespace VisualGDB.WPF.SettingsControls
{
    public enum TitleModeEnum
    {
        Normal,
        CheckBox
    }
}
