/// <summary>
/// Sends eight-byte UDP heartbeats to port 36591 on one host, each holding a fixed four-byte header
/// and a sequence number that starts from a random value.
/// </summary>
public class UdpKeepAliveClient: IInterruptHandler {
    private System.Net.Sockets.UdpClient client;
    private int sequence = new System.Random().Next();
    public UdpKeepAliveClient(string host) {
        this.client = new System.Net.Sockets.UdpClient(host, 36591);
    }
    public bool IsReady {
        get {
            return true;
        }
    }
    public bool SendHeartbeat(CommandChannel channel, bool flag) {
        byte[] s = new byte[8];
        s[0] = 73;
        s[1] = 78;
        s[2] = 84;
        s[3] = 51;
        UdpKeepAliveClient self = this;
        // The counter starts at a random value when the object is created, so the first heartbeat
        // carries that value plus one.
        int next = this.sequence + 1;
        self.sequence = next;
        // Fills bytes 4 to 7 in the machine's native byte order, as BitConverter uses it.
        System.BitConverter.GetBytes(next).CopyTo(s, 4);
        this.client.Send(s, s.Length);
        return true;
    }
}
