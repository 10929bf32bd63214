using VisualGDBExtensibility;
using System.IO.Ports;
using System.Web;

namespace VisualGDB.DeviceSupport.BSP
{
}
