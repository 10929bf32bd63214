using System;
using System.IO;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Shared memory blocks that a process announces for another one by its process ID (the IDE
	/// leaves the name of its test reporting pipe there for the test executor in the test host).
	/// </summary>
	public static class SharedMemory
	{
		public static string GetNameForProcess(int pid) => "VisualGDB.SharedMemory." + pid;

		/// <summary>
		/// Creates the block announced for the process (1 KB: room for a pipe name).
		/// </summary>
		public static SharedMemoryBlock CreateForProcess(int pid)
		{
			return new SharedMemoryBlock(GetNameForProcess(pid), 1024, true);
		}

		/// <summary>
		/// The block announced for the process, or null when there is none.
		/// </summary>
		public static SharedMemoryBlock OpenForProcess(int pid)
		{
			try
			{
				return new SharedMemoryBlock(GetNameForProcess(pid), 0, false);
			}
			catch (FileNotFoundException)
			{
				return null;
			}
		}
	}
}
