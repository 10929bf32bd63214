/*
 * Status report kinds from None to Checkmark, tagged with an IconEnum attribute.
 */
using MeldeTia.Settings;
using System;
using System.Windows.Threading;

namespace MeldeTia
{
	[IconEnum("Status", 16)]
	public enum StatusReportType
	{
		None,
		Progress,
		Info,
		Warning,
		Error,
		Hint,
		Checkmark,
	}
}
