/*
 * A one-connection GDB remote-protocol stub runs on a background thread, over a loopback listener
 * on a port the OS picks. BasicGDBClient must unescape a 0x7d-escaped byte in a reply. An
 * exception on the stub's thread would not fail the test by itself, so it is stored and checked
 * after Join. Packet and ReadPacket build and skip packets in the $body#checksum form.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SeggerEDP;
using Xunit;

/// <summary>
/// The J-Link GDB client (part 004's BasicGDBClient) against a stub played by the test over a
/// loopback connection.
/// </summary>
public class BasicGDBClientTests
{
	static byte[] Packet(params byte[] body)
	{
		// The checksum is the sum of the body bytes modulo 256, written as two lower-case hex
		// digits. For "OK", 0x4f + 0x4b = 0x9a, giving "$OK#9a".
		int sum = 0;
		foreach (var b in body)
			sum += b;
		var text = new List<byte> { (byte)'$' };
		text.AddRange(body);
		text.AddRange(Encoding.ASCII.GetBytes(string.Format("#{0:x2}", sum & 0xff)));
		return text.ToArray();
	}

	static void ReadPacket(NetworkStream stream)
	{
		// Reads up to '#', then the two checksum digits, without checking them.
		while (stream.ReadByte() != '#')
		{
		}
		stream.ReadByte();
		stream.ReadByte();
	}

	[Fact]
	public void AReplyWithAnEscapedByteIsReadUnescaped()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Exception stubFailure = null;
		var stub = new Thread(() =>
		{
			try
			{
				using (var client = listener.AcceptTcpClient())
				{
					var stream = client.GetStream();
					// The client's first packet, sent on Start, gets an acknowledgement '+' and an
					// OK reply. Only then is the memory read answered.
					ReadPacket(stream);
					var ok = new byte[] { (byte)'+' };
					stream.Write(ok, 0, 1);
					var reply = Packet((byte)'O', (byte)'K');
					stream.Write(reply, 0, reply.Length);
					ReadPacket(stream);
					// "a#b" as sent: the '#' goes as 0x7d followed by '#' XOR 0x20.
					reply = Packet((byte)'a', 0x7d, (byte)'#' ^ 0x20, (byte)'b');
					stream.Write(reply, 0, reply.Length);
				}
			}
			catch (Exception ex)
			{
				stubFailure = ex;
			}
		});
		stub.Start();
		try
		{
			// The listener was started on port 0, so the client connects to the port it was
			// actually given.
			using (var client = new BasicGDBClient(((IPEndPoint)listener.LocalEndpoint).Port))
			{
				client.Start();
				Assert.Equal("a#b", client.ExecuteCommand("m20000000,3", false, false));
			}
			// The stub must finish within five seconds and must not have failed.
			Assert.True(stub.Join(5000));
			Assert.Null(stubFailure);
		}
		finally
		{
			listener.Stop();
		}
	}
}
