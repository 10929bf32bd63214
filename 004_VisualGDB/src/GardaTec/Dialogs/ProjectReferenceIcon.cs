/*
 * Five icon values; None is 0, so an unassigned field holds it.
 */
using EnvDTE;
using ZalmeZa;
using System.Windows;
using System.Windows.Forms;
using MeldeTia.Settings;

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
