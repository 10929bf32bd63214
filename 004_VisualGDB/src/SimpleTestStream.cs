/*
 * Turns a byte stream of length-prefixed test report packets into a blocking readable stream.
 * Producer threads pass raw bytes to AppendPacketData, where a PacketAssembler cuts them into
 * whole packets. Each packet is queued in a shared buffer and wakes Read through a semaphore; some
 * packets also raise DataReady or record the latest timestamp. TimestampGatedStream uses that
 * timestamp to hold a hook-stop report until the pipe has delivered a timestamp at least as new as
 * the one read from the target. RawStreamReportStream pumps a Stream into this pipeline on its own
 * thread until the stream ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VisualGDB.TestEngine;
using VisualGDBExtensibility;

abstract class ReportStreamBase : TestReportingProtocolReader.IBasicStream, IDisposable, SnapshotData
{
	List<byte> _Buffer = new List<byte>();
	/// <summary>
	/// Released once per queued chunk and once on close, so a wake-up does not promise data; Read
	/// rechecks the buffer after every wait.
	/// </summary>
	Semaphore _Signal = new Semaphore(0, int.MaxValue);
	Semaphore _TimestampSignal = new Semaphore(0, int.MaxValue);
	protected ManualResetEvent closedEvent = new ManualResetEvent(false);
	bool _EOFRequest = false;
	uint _LastAcceptedTestTimestamp;

	protected ReportStreamBase()
	{
	}

	protected abstract void OnReportReceived(ReportStage stage, GdbSession2 session);
	
	/// <summary>
	/// Blocks until a timestamp packet at least testTimestamp has arrived or end of stream was
	/// requested. Example: waiting for 7 after a packet with 5 keeps waiting; a packet with 7 or 9
	/// releases it.
	/// </summary>
	protected void WaitForTimestamp(uint testTimestamp)
	{
		while (_LastAcceptedTestTimestamp < testTimestamp && !_EOFRequest)
			WaitHandle.WaitAny(new WaitHandle[] { _TimestampSignal, closedEvent });
	}

	event EventHandler _OnCanPollNow;
	public event EventHandler DataReady
	{
		add
		{
			// Lock-free update that retries until no other thread replaced the delegate between
			// the read and the exchange.
			while(true)
			{
				var initial = _OnCanPollNow;
				var newValue = (EventHandler)Delegate.Combine(initial, value);
				if (Interlocked.CompareExchange(ref _OnCanPollNow, newValue, initial) == initial)
					break;
			}
		}
		remove
		{
			while (true)
			{
				var initial = _OnCanPollNow;
				var newValue = (EventHandler)Delegate.Remove(initial, value);
				if (Interlocked.CompareExchange(ref _OnCanPollNow, newValue, initial) == initial)
					break;
			}
		}
	}

	PacketAssembler _Protocol = new PacketAssembler();

	protected void AppendPacketData(byte[] data, int ofs, int len)
	{
		// AppendFromBuffer advances ofs and consumes len, so one chunk holding several packets is
		// split over several iterations, and a partial packet stays in the assembler for the next
		// call.
		while (len > 0)
		{
			byte[] pkt = null;
			lock (_Protocol)
			{
				if (_Protocol.AppendFromBuffer(data, ref ofs, ref len))
					pkt = _Protocol.TakePacket();
			}
			
			if (pkt != null)
			{
				if (pkt.Length >= 2 && pkt[0] != 0xFF && (pkt[1] == 1 || pkt[1] == 2))
				{
					var handler = _OnCanPollNow;
					handler?.Invoke(this, EventArgs.Empty);
				}

				// Timestamp packet: length byte 5, type 6, then a four-byte timestamp in host byte
				// order. Example: 05 06 0A 00 00 00 gives 10 on a little-endian host. It is still
				// queued for readers like any other packet.
				if (pkt.Length == 6
					&& pkt[0] == 5
					&& pkt[1] == 6)
				{
					_LastAcceptedTestTimestamp = BitConverter.ToUInt32(pkt, 2);
					Diagnostics2.Log.Info("Received test pipe timestamp: " + _LastAcceptedTestTimestamp);
					_TimestampSignal.Release();
				}

				lock (_Buffer)
					_Buffer.AddRange(pkt);
				_Signal.Release();
			}
		}
		
	}

	/// <summary>
	/// Returns 0 only once end is requested and the buffer is drained, so packets queued before
	/// close are still delivered; otherwise returns 1 to len bytes.
	/// </summary>
	public int Read(byte[] buffer, int ofs, int len)
	{
		while (true)
		{
			lock (_Buffer)
				if (_Buffer.Count > 0)
					break;
			
			if (_EOFRequest)
				return 0;
			
			_Signal.WaitOne();
		}

		lock (_Buffer)
		{
			int rd = Math.Min(_Buffer.Count, len);
			_Buffer.Take(rd).ToArray().CopyTo(buffer, ofs);
			_Buffer.RemoveRange(0, rd);
			return rd;
		}
	}

	public void AppendBytes(byte[] packet)
	{
		lock (_Buffer)
			_Buffer.AddRange(packet);
		_Signal.Release();
	}

	public void WriteReport(byte[] data, ReportStage stage, GdbSession2 session)
	{
		// The stage hook runs before the bytes are queued, so a timestamp-gated subclass can delay
		// the report until the pipe has caught up.
		OnReportReceived(stage, session);
		AppendBytes(data);
	}

	public void CompleteReport(ReportStage stage, GdbSession2 session)
	{
		OnReportReceived(stage, session);
		_EOFRequest = true;
		closedEvent.Set();
		_Signal.Release();
	}

	public void WriteMessage(TestReportingProtocolReader.TestMessageSeverity severity, string message)
	{
		AppendBytes(new TestReportingProtocolReader.TestMessagePacket(severity, message).Synthesize());
	}

	public virtual void Dispose()
	{
		_EOFRequest = true;
		_Signal.Release();
	}

	/// <summary>
	/// A first byte other than 0xFF is the payload length, so the packet is that many bytes plus
	/// one; 0xFF is followed by a four-byte length, giving that length plus five. Example: 03 AA BB
	/// CC is one four-byte packet; FF 10 00 00 00 starts a 21-byte packet on a little-endian host.
	/// </summary>
	class PacketAssembler
	{
		int _ExpectedLength;
		List<byte> _Data = new List<byte>();

		public bool AppendFromBuffer(byte[] data, ref int offset, ref int length)
		{
			while (true)
			{
				if (length == 0)
					return false;

				// An expected length of 0 means the header is incomplete; header bytes are taken a
				// step at a time because they may arrive split across calls.
				if (_ExpectedLength == 0)
				{
					int headerBytes;
					if (_Data.Count == 0)
						headerBytes = 1;
					else if (_Data[0] == 0xFF && _Data.Count < 5)
						headerBytes = 5 - _Data.Count;
					else
						headerBytes = 0;

					if (headerBytes > 0)
					{
						if (headerBytes > length)
							headerBytes = length;
						_Data.AddRange(data.Skip(offset).Take(headerBytes));
						length -= headerBytes;
						offset += headerBytes;
						continue;
					}

					if (_Data[0] == 0xFF)
						_ExpectedLength = BitConverter.ToInt32(_Data.ToArray(), 1) + 5;
					else
						_ExpectedLength = _Data[0] + 1;
				}

				int remaining = _ExpectedLength - _Data.Count;
				if (remaining > length)
					remaining = length;
				if (remaining == 0)
					return true;

				_Data.AddRange(data.Skip(offset).Take(remaining));
				offset += remaining;
				length -= remaining;
				if (_Data.Count == _ExpectedLength)
					return true;
			}
		}

		public byte[] TakePacket()
		{
			byte[] packet = _Data.ToArray();
			_Data.Clear();
			_ExpectedLength = 0;
			return packet;
		}
	}
}

abstract class TimestampGatedStream : ReportStreamBase
{
	protected string _testTimestampVariableName;
	protected TimestampGatedStream(string testTimestampVariableName)
	{
		_testTimestampVariableName = testTimestampVariableName;
	}

	/// <summary>
	/// At a hook stop, the target's timestamp variable is read and the stream waits for the pipe to
	/// report that value; if nothing parses, a fixed 500 ms pause is used instead. ProgramExited
	/// blocks until CompleteReport on this stream has set closedEvent.
	/// </summary>
	protected override void OnReportReceived(ReportStage stage, GdbSession2 session)
	{
		switch (stage)
		{
			case ReportStage.StoppedAtHook:
				string res = null;
				if(_testTimestampVariableName != null)
					res = session.EvaluateExpression(_testTimestampVariableName, -1, -1, true);
				ulong addr;
				if (GDBController.GDBWorkaroundDatabase.ParseAddr(res, out addr))
					WaitForTimestamp((uint)addr);
				else
					Thread.Sleep(500);
				break;
			case ReportStage.ProgramExited:
				closedEvent.WaitOne();
				break;
		}
	}
}

class RawStreamReportStream : TimestampGatedStream
{
	private readonly Stream inputStream;
	public RawStreamReportStream(Stream inputStream, string testTimestampVariableName)
		: base(testTimestampVariableName)
	{
		this.inputStream = inputStream;
		new Thread(Worker).Start();
	}

	void Worker()
	{
		try
		{
			// Reads in 64 KB chunks until a read returns 0 or less; the finally block marks the
			// stream closed whether the source ended or threw, releasing blocked readers and
			// ProgramExited waits.
			byte[] data = new byte[65536];
			while(true)
			{
				int n = inputStream.Read(data, 0, data.Length);
				if (n <= 0)
					break;
				AppendPacketData(data, 0, n);
			}
		}
		catch (Exception ex)
		{
            Diagnostics2.Log.Error(ex, "failed to read test output stream");
		}
		finally
		{
			try
			{
				CompleteReport(ReportStage.StreamClosed, null);
			}
			catch
			{
			}
		}
	}

	public override void Dispose()
	{
		try
		{
			inputStream.Close();
		}
		catch
		{
		}

		base.Dispose();
	}
}

