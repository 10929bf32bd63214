/*
 * Three-way RTOS setting; the value named Explicit is the one labelled as enabled via plugin.
 */
using ZalmeZa.GUI;
using System.Security.Cryptography.X509Certificates;

namespace VisualGDB.GUI.Portable.PropertyPages.Embedded
{
    public enum RTOSMode
    {
        [DisplayText("Automatic")]
        Automatic,
        [DisplayText("Disabled")]
        Disabled,
        [DisplayText("Enabled via plugin")]
        Explicit,
    }
}
