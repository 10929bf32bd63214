/*
 * Classifies a status report by kind, from progress messages to errors and hints.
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
		Hint,
	}
}
