using BSPEngine;
using System.Windows.Controls;
using System.Web.UI.WebControls;
using System.Windows;

namespace VisualGDB
{
}
