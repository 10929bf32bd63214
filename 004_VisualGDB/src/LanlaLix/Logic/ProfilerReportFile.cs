// Stand-in (named in the README): the profiling report format (.sprofreport, written by the
// report converter that the profilers start, valgrind2sprof) is shown in no part, so this reads no
// report content. It holds the report file open while it is shown, gives the report's name, and
// refuses to list the call tree with a message saying so.
using System;
using System.Collections.Generic;
using System.IO;

namespace LanlaLix.Logic
{
	/// <summary>
	/// A profiling report opened for viewing (the report pane, the reports window's listing).
	/// </summary>
	public class ProfilerReportFile : ICallTreeProvider, IDisposable
	{
		public const string Extension = ".sprofreport";

		FileStream _File;

		public ProfilerReportFile(string path)
		{
			FilePath = path;
			Name = GetReportName(path);
			_File = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		public string FilePath { get; }

		public string Name { get; }

		/// <summary>
		/// The readable name of a report: the session name that the profiler made its file name of.
		/// A file that is no profiling report throws.
		/// </summary>
		public static string GetReportName(string path)
		{
			if (!string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException(path + " is not a profiling report");
			return Path.GetFileNameWithoutExtension(path);
		}

		public IEnumerable<ICallTreeNode> GetNodeList(object context)
		{
			throw new NotSupportedException("The profiling report format is not part of this build: " + Name + " cannot be shown");
		}

		public void Dispose()
		{
			_File?.Dispose();
			_File = null;
		}
	}
}
