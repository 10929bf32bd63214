/*
 * QEMU acceleration choice: automatic, none, Hyper-V WHPX or Intel HAXM, each with a display
 * label.
 */
using MeldeTia.Settings;

namespace VisualGDB.WPF.Qemu
{
    public enum AccelerationEnum
    {
        [DisplayText("Auto")]
        Auto,

        [DisplayText("None")]
        None,

        [DisplayText("Hyper-V (WHPX)")]
        WHPX,

        [DisplayText("Intel HAXM")]
        HAX,
    }
}
