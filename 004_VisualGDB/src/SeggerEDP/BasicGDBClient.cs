/*
 * Speaks the GDB remote serial protocol over TCP to a stub on localhost. Start connects once and
 * switches the stub into no-ack mode. ExecuteCommand serializes each exchange under a lock: it
 * sends a checksummed packet, optionally reads one '+' acknowledgement, reads the reply and raises
 * LineTransferred for both directions. ReadReply parses the $...#xx framing and undoes 0x7d
 * escapes. Dispose signals the event, closes the socket and stops the reply reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BSPEngine;

namespace SeggerEDP
{
	public class BasicGDBClient : IDisposable
	{
		/// <summary>
		/// Protected so subclasses can take the same lock that ExecuteCommand uses.
		/// </summary>
		protected object _CommandLock = new object();
		TcpClient _Socket;
		protected TcpClient Socket => _Socket;
		readonly int _GDBPort;
		ManualResetEvent _Disposed = new ManualResetEvent(false);
		MultiReplyReader _Reader;

		public BasicGDBClient(int gdbPort)
		{
			_GDBPort = gdbPort;
		}

		public event LiveMemoryLineHandler LineTransferred;

		void SendPacket(string text)
		{
			// Framed with a "00" placeholder that is overwritten below; the sum covers the bytes
			// between '$' and '#', e.g. "OK" gives 0x4F+0x4B=0x9A, sent as "$OK#9a".
			byte[] data = Encoding.UTF8.GetBytes("$" + text + "#00");
			uint checksum = 0;
			for (int i = 1; i < data.Length - 3; i++)
				checksum += data[i];
			// Written as two lowercase hex digits of the sum's low byte.
			Encoding.UTF8.GetBytes(string.Format("{0:x2}", checksum & 0xff)).CopyTo(data, data.Length - 2);
			_Socket.GetStream().Write(data, 0, data.Length);
		}

		string ReadReply()
		{
			var tc = _Socket;
			var st = tc.GetStream();
			// End of stream gives -1, which the cast turns into 0xFF, so it fails the '$' check.
			byte start = (byte)st.ReadByte();
			if (start != (byte)'$')
				throw new Exception("Unexpected start of gdb stub reply: " + start);
			var body = new List<byte>();
			var raw = new List<byte>();
			for (; ; )
			{
				int next = st.ReadByte();
				if (next < 0)
					throw new Exception("gdb stub closed the connection in the middle of a reply");
				var cur = (byte)next;
				// 0x7d escapes the next byte, whose literal value is that byte XOR 0x20, e.g. 0x7d
				// 0x03 yields '#'; both sent bytes go into raw for the checksum.
				if (cur == (byte)0x7d)
				{
					raw.Add(cur);
					cur = (byte)st.ReadByte();
					raw.Add(cur);
					body.Add((byte)(cur ^ 0x20));
					continue;
				}
				if (cur == (byte)'#')
					break;
				raw.Add(cur);
				body.Add(cur);
			}
			var cs = new byte[2];
			cs[0] = (byte)st.ReadByte();
			cs[1] = (byte)st.ReadByte();
			// The two bytes after '#' are parsed as hex; non-hex characters make byte.Parse throw.
			var checksum = byte.Parse(Encoding.ASCII.GetString(cs), System.Globalization.NumberStyles.AllowHexSpecifier);
			uint actualChecksum = 0;
			// The sum is taken over the bytes as sent, before unescaping.
			foreach (var b in raw)
				actualChecksum += b;
			if ((actualChecksum & 0xff) != checksum)
				throw new Exception("Checksum mismatch on " + Encoding.UTF8.GetString(body.ToArray()));
			return Encoding.UTF8.GetString(body.ToArray());
		}

		/// <summary>
		/// needsOK reads a single '+' before the reply, which is only sent while acknowledgements
		/// are on; report=false keeps the exchange out of LineTransferred.
		/// </summary>
		public string ExecuteCommand(string text, bool needsOK = false, bool report=true)
		{
			lock (_CommandLock)
			{
				if(report)
					LineTransferred?.Invoke(text, false);
				SendPacket(text);
				if (needsOK)
				{
					var n = _Socket.GetStream().ReadByte();
					if (n != '+')
						throw new Exception(string.Format("Unexpected ACK byte to {0} packet: {1}", text, (char)n));
				}
				var res = ReadReply();
				if(report)
					LineTransferred?.Invoke(res, true);
				return res;
			}
		}

		[Obsolete("Do not use until fixed on the Segger side", true)]
		public string[] ExecuteMultipleCommands(string[] texts, bool needsOK = true)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// A background thread waits on the semaphore; each BeginReadingReplies hands it an array,
		/// and it fills every slot with one reply in order, then sets CompletionEvent.
		/// </summary>
		class MultiReplyReader : IDisposable
		{
			BasicGDBClient _BasicGDBClient;
			Semaphore _RequestSemaphore = new Semaphore(0, int.MaxValue);
			string[] _Buffer;
			bool _Disposed;

			public readonly ManualResetEvent CompletionEvent = new ManualResetEvent(false);

			public MultiReplyReader(BasicGDBClient client)
			{
				_BasicGDBClient = client;
				new Thread(ThreadBody).Start();
			}

			public void BeginReadingReplies(string[] count)
			{
				_Buffer = count;
				_RequestSemaphore.Release();
				CompletionEvent.Reset();
			}

			void ThreadBody()
			{
				while (!_Disposed)
					try
					{
						_RequestSemaphore.WaitOne();
						if (_Disposed)
							break;
						// Taking the array and clearing the field means each handed-over array is
						// filled only once.
						var rr = Interlocked.Exchange(ref _Buffer, null);
						if (rr != null)
							for (int i = 0; i < rr.Length; i++)
								rr[i] = _BasicGDBClient.ReadReply();
					}
					catch
					{
						// Read errors are swallowed so the thread keeps serving later requests;
						// the finally block still signals completion.
						continue;
					}
					finally
					{
						CompletionEvent.Set();
					}
			}

			public void Dispose()
			{
				// Releasing the semaphore wakes the waiting thread so it sees the flag and exits.
				_Disposed = true;
				_RequestSemaphore.Release();
			}
		}

		public void Start()
		{
			// Calling Start again after a connection exists does nothing.
			if (_Socket != null)
				return;

			_Socket = new TcpClient("localhost", _GDBPort);

			// Acknowledgements are still on at this point, so this request waits for '+', and the
			// stub must then answer "OK".
			var n = ExecuteCommand("QStartNoAckMode", true);
			if (n != "OK")
				throw new Exception("Unexpected reply to QStartNoAckMode packet: " + n);

		}

		public void Dispose()
		{
			_Disposed.Set();
			_Socket?.Close();
			_Reader?.Dispose();
		}

		/// <summary>
		/// Lets subclasses check for a connection before using Socket.
		/// </summary>
		protected void ThrowIfNoSocket()
		{
			if (_Socket == null)
				throw new Exception("Connection to J-Link not established yet");
		}

		public bool HasSocket => _Socket != null;
	}
}
