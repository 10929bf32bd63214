/*
 * Presents a TCP connection to a GDB server as a transport. A background thread started by the
 * constructor reads the socket and reports the text as output, then reports exit when the stream
 * ends or fails. Closing the client through TerminateProgram or Dispose ends that read loop.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class GdbServerConnection : TransportBase, CommandArgs2, IDisposable
{
    private TcpClient _client;

    public GdbServerConnection(TcpClient client)
    {
        _client = client;
        new Thread(ReadThreadBody).Start();
    }

    private void ReadThreadBody()
    {
        try
        {
            byte[] buffer = new byte[512];
            for (;;)
            {
                // A read of 0 bytes means the peer closed the connection; exceptions, such as
                // those from a closed client, also end the loop silently.
                int done = _client.GetStream().Read(buffer, 0, buffer.Length);
                if (done <= 0)
                    break;

                string text = Encoding.UTF8.GetString(buffer, 0, done);
                // Newlines become CRLF before the text is reported.
                text = text.Replace("\n", "\r\n");
                ReportOutput(text, false);
            }
        }
        catch
        {
        }

        ReportExit(null);
    }

    public bool SendBreak()
    {
        return false;
    }

    public void SendText(string text)
    {
    }

    public void TerminateProgram()
    {
        _client.Close();
    }

    public bool IsAttached
    {
        get
        {
            return true;
        }
    }

    public string ProtocolName
    {
        get
        {
            return "GDBServer";
        }
    }

    public void Dispose()
    {
        _client.Close();
    }
}
