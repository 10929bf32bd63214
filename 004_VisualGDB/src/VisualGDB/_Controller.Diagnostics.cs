using BSPEngine;
using System.Web.UI;
using Dravidor;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using VisualGDBExtensibility;
using System.Web.UI.WebControls;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using System.Runtime.Remoting.Contexts;
using System.Web;
using System.Windows.Forms;
using VisualGDB.Common_GUI;
using System.Xml.Serialization;
using Timer = System.Windows.Threading.DispatcherTimer;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB
{
}
