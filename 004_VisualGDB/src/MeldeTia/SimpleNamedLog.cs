using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MeldeTia
{
	/// <summary>
	/// A log kept under a title (a debug session's GDB log, its target output): the lines in the
	/// order they were added.
	/// </summary>
	public class SimpleNamedLog : IEnumerable<string>
	{
		readonly List<string> _Lines = new List<string>();

		public string Title { get; }

		public SimpleNamedLog(string title)
		{
			Title = title;
		}

		public void AppendLine(string line)
		{
			lock (_Lines)
				_Lines.Add(line);
		}

		public void Export(List<string> result)
		{
			lock (_Lines)
				result.AddRange(_Lines);
		}

		public IEnumerator<string> GetEnumerator()
		{
			lock (_Lines)
				return _Lines.ToArray().AsEnumerable().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public override string ToString() => Title;
	}
}
