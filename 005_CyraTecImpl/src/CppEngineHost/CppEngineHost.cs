using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;

namespace CppEngineHost
{
	/// <summary>
	/// The C/C++ engine host process (part 003 loads this library and calls Run). It publishes one
	/// CppEngineProxy over .NET Remoting IPC and ends when the process that started it ends.
	/// </summary>
	public static class CppEngineHost
	{
		/// <summary>
		/// args: the IPC port name, the object URI and the parent's process ID, as
		/// CppEngineProxy.StartHostProcess passes them.
		/// </summary>
		public static void Run(string[] args)
		{
			// The launcher loads this library by file; the types of remoted calls resolve by name to
			// the copy in the default load context, so that copy must be the one that serves them.
			var self = typeof(CppEngineHost).Assembly;
			var loaded = Assembly.Load(self.FullName);
			if (loaded != self)
			{
				loaded.GetType(typeof(CppEngineHost).FullName).GetMethod(nameof(Run)).Invoke(null, new object[] { args });
				return;
			}

			if (args.Length < 3 || !int.TryParse(args[2], out int parentId))
				throw new ArgumentException("Usage: CppEngineHost <IPC port name> <object URI> <parent process ID>");

			var properties = new Hashtable { ["portName"] = args[0] };
			// Calls return objects by reference (text buffers, symbol indexes, translation units),
			// which needs the full filter level.
			var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
			var channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);
			ChannelServices.RegisterChannel(channel, false);

			using (var engine = new CppEngineProxy())
			{
				RemotingServices.Marshal(engine, args[1]);
				WaitForExit(parentId);
				RemotingServices.Disconnect(engine);
			}
			ChannelServices.UnregisterChannel(channel);
		}

		/// <summary>
		/// Polls, because a process that is not our child cannot be waited for everywhere.
		/// </summary>
		static void WaitForExit(int processId)
		{
			while (true)
			{
				try
				{
					using (var process = Process.GetProcessById(processId))
						if (process.HasExited)
							return;
				}
				catch (ArgumentException)
				{
					return;
				}
				Thread.Sleep(500);
			}
		}
	}
}
