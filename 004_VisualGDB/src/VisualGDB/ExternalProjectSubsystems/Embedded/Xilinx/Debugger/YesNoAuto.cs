/*
 * A three-way setting in which Auto, the zero value, is the default.
 */
using VisualGDBExtensibility;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Debugger
{
    public enum YesNoAuto
    {
        Auto,
        Yes,
        No,
    }
}
