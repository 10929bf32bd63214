/*
 * Selects whether to attach automatically and, if so, whether to match by name or by PID.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.XPath;
using VisualGDBExtensibility;
using System.Windows.Forms;
using VisualGDB.GUI.Portable.Common;

namespace VisualGDBProjectHelpers
{
    public enum AutoAttachMode
    {
        NoAutoAttach,
        AttachByName,
        AttachByPID
    }
}
