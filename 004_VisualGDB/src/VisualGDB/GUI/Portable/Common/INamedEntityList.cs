using VisualGDB.Utils;
using System.Web;

namespace VisualGDB.GUI.Portable.Common
{
}
