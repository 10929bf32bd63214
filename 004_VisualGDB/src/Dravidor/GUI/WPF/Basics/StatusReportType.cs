/*
 * Five kinds of status report: progress, info, warning, error and hint.
 */
using System;

namespace Dravidor.GUI.WPF.Basics
{
	public enum StatusReportType
	{
		Progress,
		Info,
		Warning,
		Error,
		Hint
	}
}
