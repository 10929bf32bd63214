using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.XPath;
using ZalmeZa.Misc;
using VisualGDBExtensibility;
using System.Windows.Forms;
using ZalmeZa.GUI.Portable;
using VisualGDB.GUI.Portable.Common;
using VisualGDB.GUI.Portable.PropertyPages.Common;

namespace VisualGDBProjectHelpers
{
    /// <summary>
    /// NoAutoAttach is zero, so auto-attach is off by default.
    /// </summary>
    public enum AutoAttachMode
    {
        NoAutoAttach,
        AttachByName,
        AttachByPID
    }
}
