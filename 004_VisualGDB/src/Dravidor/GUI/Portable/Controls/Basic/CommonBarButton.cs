/*
 * OK, Cancel and Apply use bits 1, 2 and 4, so OKCancelApply equals 7.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
    public enum CommonBarButton
    {
        None = 0x0,
        OK = 0x1,
        Cancel = 0x2,
        Apply = 0x4,
        OKCancel = OK | Cancel,
        OKCancelApply = Apply | OKCancel,
    }
}
