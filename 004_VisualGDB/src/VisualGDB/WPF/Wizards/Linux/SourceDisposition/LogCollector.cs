/*
 * Collects text lines in arrival order and returns them as one array. The two-argument overload
 * discards the line type.
 */
using ZalmeZa.Building;
using System.Collections.Generic;
using System.Linq;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
	class LogCollector
	{
		private List<string> _Lines = new List<string>();

		public void AddLine(string line)
		{
			_Lines.Add(line);
		}

		public void AddLine(string line, OutputLineType type)
		{
			AddLine(line);
		}

		public string[] AllOutput
		{
			get
			{
				return _Lines.ToArray();
			}
		}
	}
}
