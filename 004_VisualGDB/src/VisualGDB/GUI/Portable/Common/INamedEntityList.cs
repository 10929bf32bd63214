using System.Web;

namespace VisualGDB.GUI.Portable.Common
{
}
