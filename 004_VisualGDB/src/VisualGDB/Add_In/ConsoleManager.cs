using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// The consoles of a debug session (GDB, the gdbserver, the program, the tools the session
	/// runs) that the combined output window chooses from. The console opened last is the best
	/// one to show; a console of a type that is open already takes its place.
	/// </summary>
	public class ConsoleManager
	{
		public enum ConsoleType
		{
			None,
			VirtualGdb,
			GdbServer,
			Program,
			Tool,
		}

		public struct ConsoleEntry
		{
			public ConsoleType Type;
			public string Name;
			public ConsoleHandle State;

			public override string ToString() => Name ?? Type.ToString();
		}

		readonly List<ConsoleEntry> _Consoles = new List<ConsoleEntry>();

		/// <summary>
		/// Raised when a console was opened (with its type) or closed (with ConsoleType.None).
		/// </summary>
		public event Action<ConsoleType, ConsoleHandle> BestConsoleChanged;

		public ConsoleEntry[] All
		{
			get
			{
				lock (_Consoles)
					return _Consoles.ToArray();
			}
		}

		public bool HasNoOutput => All.All(c => string.IsNullOrEmpty(c.State?.Console?.AllText));

		public ConsoleHandle Open(ConsoleType type, string name, ConsoleBuffer console, bool accumulateWithTimestamps)
		{
			var handle = new ConsoleHandle(console, accumulateWithTimestamps);
			lock (_Consoles)
			{
				_Consoles.RemoveAll(c => c.Type == type);
				_Consoles.Add(new ConsoleEntry { Type = type, Name = name, State = handle });
			}
			BestConsoleChanged?.Invoke(type, handle);
			return handle;
		}

		public void Close(ConsoleHandle handle)
		{
			lock (_Consoles)
			{
				if (_Consoles.RemoveAll(c => c.State == handle) == 0)
					return;
			}
			BestConsoleChanged?.Invoke(ConsoleType.None, handle);
		}
	}
}
