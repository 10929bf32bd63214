using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Threading;

/// <summary>
/// Carries the language service's calls to the C/C++ engine's objects: inside this process, or
/// over .NET Remoting to the engine host process (part 003). An EngineConnection asks its
/// transport what a failed call means and hands the objects it drops back to it.
/// </summary>
public abstract class EngineTransport : IDisposable
{
	public delegate T ObjectFactory<T>();

	/// <summary>
	/// Returns true when the call failed because the engine went away and should be repeated on
	/// a new object; false lets the exception through.
	/// </summary>
	internal abstract bool CanRetry(Exception ex);

	internal virtual void Release(object obj, bool dispose)
	{
		if (dispose && obj is IDisposable disposable)
		{
			try
			{
				disposable.Dispose();
			}
			catch
			{
			}
		}
	}

	public abstract void Dispose();

	/// <summary>
	/// The engine runs in this process; a call never loses its connection.
	/// </summary>
	public class InProcessTransport : EngineTransport
	{
		internal override bool CanRetry(Exception ex) => false;

		public override void Dispose()
		{
		}
	}

	/// <summary>
	/// The engine runs in host processes that this transport connects to. A lost connection is
	/// reported through ConnectionLost; it is re-established (a new host is started) unless the
	/// failing call was made on a thread that ThreadCheck names, which must not wait for it.
	/// </summary>
	public class RemotingTransport : EngineTransport
	{
		public delegate void ConnectionLostHandler(Exception ex, bool reconnecting);

		public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

		// Looked up by reference: Equals and GetHashCode of a remote object would go to its host.
		readonly List<KeyValuePair<object, Process>> m_Hosts = new List<KeyValuePair<object, Process>>();

		public event ConnectionLostHandler ConnectionLost;
		public event Func<Thread, bool> ThreadCheck;

		/// <summary>
		/// Waits until the host process has published its object at uri, and returns the
		/// object. Fails when the host ends or does not answer within ConnectTimeout.
		/// </summary>
		public T Connect<T>(Process process, string uri) where T : MarshalByRefObject
		{
			var deadline = DateTime.Now + ConnectTimeout;
			while (true)
			{
				var obj = (T)Activator.GetObject(typeof(T), uri);
				try
				{
					// Any call reaches the host once it has registered its channel and object.
					obj.GetLifetimeService();
					lock (m_Hosts)
						m_Hosts.Add(new KeyValuePair<object, Process>(obj, process));
					return obj;
				}
				catch (Exception ex) when (IsConnectionFailure(ex))
				{
					if (process.HasExited)
						throw new Exception($"The C/C++ engine host ({process.StartInfo.FileName}) exited with code {process.ExitCode} before accepting connections", ex);
					if (DateTime.Now > deadline)
					{
						Kill(process);
						throw new TimeoutException("The C/C++ engine host did not accept connections at " + uri, ex);
					}
					Thread.Sleep(100);
				}
			}
		}

		static bool IsConnectionFailure(Exception ex) => ex is RemotingException || ex is SocketException || ex is IOException;

		internal override bool CanRetry(Exception ex)
		{
			if (!IsConnectionFailure(ex))
				return false;
			bool reconnecting = !(ThreadCheck?.Invoke(Thread.CurrentThread) ?? false);
			ConnectionLost?.Invoke(ex, reconnecting);
			return reconnecting;
		}

		/// <summary>
		/// An object that a host was started for takes its host process with it.
		/// </summary>
		internal override void Release(object obj, bool dispose)
		{
			base.Release(obj, dispose);
			Process process;
			lock (m_Hosts)
			{
				int index = m_Hosts.FindIndex(h => ReferenceEquals(h.Key, obj));
				if (index < 0)
					return;
				process = m_Hosts[index].Value;
				m_Hosts.RemoveAt(index);
			}
			Kill(process);
		}

		static void Kill(Process process)
		{
			try
			{
				if (!process.HasExited)
					process.Kill();
			}
			catch
			{
			}
			process.Dispose();
		}

		public override void Dispose()
		{
			Process[] processes;
			lock (m_Hosts)
			{
				processes = m_Hosts.ConvertAll(h => h.Value).ToArray();
				m_Hosts.Clear();
			}
			foreach (var process in processes)
				Kill(process);
		}
	}
}
