using EnvDTE;
using MeldeTia.Persistence;
using ZalmeZa;
using System.Windows;
using System.Windows.Forms;
using MeldeTia.Settings;
using MeldeTia.Utils;
using MeldeTia.Logging;

namespace GardaTec.Dialogs
{
	public enum ProjectReferenceIcon
	{
		None,
		BSP,
		StandAloneFramework,
		TestFramework,
		RaspberryPi
	}
}
