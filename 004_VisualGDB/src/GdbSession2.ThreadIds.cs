using System.Linq;
using System.Text.RegularExpressions;

public partial class GdbSession2
{
	/// <summary>
	/// A thread of the program and the process id that GDB shows for it.
	/// </summary>
	public struct ThreadProcess
	{
		public int ThreadId;
		public int Pid;
	}

	static readonly Regex TargetIdPid = new Regex(@"(?:process|LWP) ([0-9]+)");

	/// <summary>
	/// The program's threads from -thread-info, each with the process (or LWP) id of its target id
	/// ("process 1234", "Thread 0x7f... (LWP 1234)"); 0 where the target id names none. Null when
	/// GDB gives no thread list.
	/// </summary>
	public ThreadProcess[] GetThreadIds()
	{
		var info = ExecuteDoneCommand("-thread-info");
		var threads = info?.Results?.GetList("threads");
		if (threads == null)
			return null;
		return threads.OfType<MiOutput.MiTuple>().Select(t =>
		{
			var match = TargetIdPid.Match(t.GetString("target-id") ?? "");
			return new ThreadProcess { ThreadId = t.GetInt("id", -1), Pid = match.Success ? int.Parse(match.Groups[1].Value) : 0 };
		}).ToArray();
	}
}
