using System.Collections.Generic;

/// <summary>
/// The commands that the user ran in a GDB session's window, each with what GDB answered, in the
/// order they ran.
/// </summary>
public class GdbCommandHistory
{
	public class Entry
	{
		public string Command;
		public CommandResult Result;
	}

	readonly List<Entry> _Entries = new List<Entry>();

	public void Add(string command, CommandResult result)
	{
		lock (_Entries)
			_Entries.Add(new Entry { Command = command, Result = result });
	}

	public Entry[] Entries
	{
		get
		{
			lock (_Entries)
				return _Entries.ToArray();
		}
	}
}
