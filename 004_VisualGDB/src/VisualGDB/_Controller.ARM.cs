using BSPEngine;
using System.Web.UI;
using Dravidor;
using System.Windows.Controls;
using System.Windows;
using VisualGDBExtensibility;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Threading;
using System.Web.UI.WebControls;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using System.Runtime.Remoting.Contexts;
using System.Web;
using System.Windows.Forms;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace VisualGDB
{
}
