using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using VisualGDB.Properties;
using Path = System.IO.Path;
using File = System.IO.File;
using Dravidor;
using Microsoft.Win32;
using System.Web.UI;
using System.Windows.Forms;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace VisualGDB
{
}
