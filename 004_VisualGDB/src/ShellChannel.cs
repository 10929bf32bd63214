/*
 * Opens a shell channel over a shared SSH transport, optionally requests a PTY and X11 forwarding,
 * runs a command, and passes its output to subscribers. Setting IsOpen to true registers the
 * channel as a transport reader and runs one immediate read pass. Later passes happen in
 * ReadAvailable, which raises DataReceived, EofReceived and Closed. syncRoot guards the IsOpen and
 * TerminalMode setters. closedFlag, swapped with Interlocked, lets ReadAvailable and Dispose log
 * and raise Closed at most once between them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
public class ShellChannel : DeviceChannel, IChannelReader, IChannelCore
{
  public readonly string TerminalType;
  private object pollHandle;
  private object syncRoot;
  private bool eofSignaled;
  private int closedFlag;
  private ChannelOptions mode;
  private int channelId;
  private DateTime openTime;
  private bool readStdErr;
  public DeviceChannel.DeviceChannelStream Stream
  {
    get
    {
      // Returns null while ReadStdErr is set.
      if (this.ReadStdErr)
        return null;
      return this.l;
    }
  }
  public int ReadData(byte[] buffer, int offset, int count, out bool isExtended)
  {
    int streamId;
    int result = this._transport.ReadAnyStream(this.dct, 1, 0, buffer, offset, count, out streamId);
    // isExtended is true only when the data came from stream 1.
    isExtended = streamId == 1;
    return result;
  }
  internal ShellChannel(FileSystemProvider provider, IntPtr handle, string command, string terminalType, bool enableX11, ChannelOptions mode, int channelId)
    : base(provider, handle)
  {
    this.syncRoot = new object();
    this.channelId = channelId;
    this.openTime = DateTime.Now;
    // A null terminal type skips the PTY request entirely; otherwise the PTY starts at 80 columns
    // by 25 rows.
    if (terminalType != null)
      this.RequestPty(80, 25, terminalType, null, 0, 0);
    this.TerminalType = terminalType;
    if (enableX11)
      this.RequestX11Forwarding(0);
    // If mode equals the field's current default value, the setter returns without sending
    // anything.
    this.TerminalMode = mode;
    provider.ExecCommand(this.dct, command);
    // The three streams are built only after the command has been executed.
    this.k1 = new DeviceChannel.DeviceChannelStream(this, 0, true);
    this.y = new DeviceChannel.DeviceChannelStream(this, 0, false);
    this.l = new DeviceChannel.DeviceChannelStream(this, 1, false);
  }
  private int RequestX11Forwarding(int screenNumber)
  {
    return this._transport.RunBlocking(new FileSystemProvider.LIBSSH2Action<int>(() => Libssh2Api.Bindings.o(this.dct, 0, null, null, screenNumber)), -1);
  }
  /// <summary>
  /// The transport wait runs before the request. OnPtyRequested runs only on success, so a failed
  /// request throws PtyRequestException without reaching it.
  /// </summary>
  private void RequestPty(int columns, int rows, string termType = "ansi", string modes = null, int pixelWidth = 0, int pixelHeight = 0)
  {
    this._transport.WaitBeforePtyRequest();
    // A null modes string is passed with length 0.
    int num = this._transport.RunBlocking(new FileSystemProvider.LIBSSH2Action<int>(() => Libssh2Api.Bindings.s1(this.dct, termType, termType.Length, modes, modes == null ? 0 : modes.Length, columns, rows, pixelWidth, pixelHeight)), -1);
    if (num != 0)
      throw new PtyRequestException(new Libssh2Error(num));
    this._transport.OnPtyRequested();
  }
  public void ResizePty(int columns, int rows, int pixelWidth = 0, int pixelHeight = 0)
  {
    int num = this._transport.RunBlocking(new FileSystemProvider.LIBSSH2Action<int>(() => Libssh2Api.Bindings.j1(this.dct, columns, rows, pixelWidth, pixelHeight)), -1);
    if (num != 0)
      throw new Libssh2Error(num);
  }
  public bool IsOpen
  {
    get
    {
      return this.pollHandle != null;
    }
    set
    {
      // started is set only on the false-to-true transition, so only opening triggers the initial
      // read below.
      bool started = false;
      lock (this.syncRoot)
      {
        if (this.IsOpen == value)
          return;
        if (value)
        {
          this.pollHandle = this._transport.AddReader(this);
          started = true;
        }
        else
        {
          this._transport.RemoveReader(this.pollHandle);
          this.pollHandle = null;
        }
      }
      if (!started)
        return;
      // A 256 KiB buffer is used for the first pass. The deferred list is null, so Closed is
      // raised inline if the channel has already closed.
      byte[] buffer = new byte[262144];
      bool disconnected = false;
      int totalSize = 0;
      this._transport.RunBlocking(new FileSystemProvider.LIBSSH2Action<int>(() =>
      {
        ((IChannelReader) this).ReadAvailable(ref buffer, ref disconnected, ref totalSize, null);
        return 0;
      }));
    }
  }
  /// <summary>
  /// Each stream is drained until a read returns zero or less. Because DataReceived also fires for
  /// a zero-length read, 100 waiting bytes give calls with counts 100 and then 0. Handler
  /// exceptions are swallowed. processed adds the bytes read plus one for each EOF or close event,
  /// so the caller sees nonzero whenever anything happened.
  /// </summary>
  void IChannelReader.ReadAvailable(ref byte[] buffer, ref bool disconnected, ref int processed, List<ThreadStart> deferred)
  {
    int num;
    do
    {
      num = this._transport.TryReadStream(this.dct, 0, buffer);
      // A socket receive error only marks disconnected; the handler is still called if the result
      // is not negative.
      if (num == Libssh2Native.LIBSSH2_ERROR_SOCKET_RECV)
        disconnected = true;
      if (num > 0)
        processed += num;
      if (num >= 0 && this.DataReceived != null)
      {
        try
        {
          this.DataReceived(this, buffer, 0, num, 0);
        }
        catch
        {
        }
      }
    }
    while (num > 0);
    // Stream 1 is drained only in Normal mode.
    if (this.mode == ChannelOptions.Normal)
    {
      do
      {
        num = this._transport.TryReadStream(this.dct, 1, buffer);
        if (num > 0)
          processed += num;
        if (num >= 0 && this.DataReceived != null)
        {
          try
          {
            this.DataReceived(this, buffer, 0, num, 1);
          }
          catch (Exception)
          {
          }
        }
      }
      while (num > 0);
    }
    if (!this.eofSignaled && Libssh2Api.Bindings.k1(this.dct) > 0)
    {
      if (this.EofReceived != null)
        this.EofReceived(this);
      // eofSignaled makes EofReceived fire once per channel.
      this.eofSignaled = true;
      ++processed;
    }
    if (this.closedFlag == 0 && Libssh2Api.Bindings.v1(this.dct) >= 0)
    {
      // The flag is checked, then swapped atomically, so Dispose racing with this pass cannot
      // raise Closed twice.
      if (Interlocked.Exchange(ref this.closedFlag, 1) == 0)
      {
        this.LogClosed();
        if (this.Closed != null)
        {
          // With a deferred list, the caller runs Closed later through RaiseClosed; otherwise it
          // runs here.
          if (deferred != null)
            deferred.Add(new ThreadStart(this.RaiseClosed));
          else
            this.Closed(this);
        }
      }
      ++processed;
    }
  }
  /// <summary>
  /// Closes the channel and waits until the server has closed it as well; the handle stays, so
  /// that the exit status of the command (Available) can be read until Dispose frees it.
  /// </summary>
  public void Close()
  {
    // Deregistering first stops transport read passes. Close itself never raises Closed; Dispose
    // does, if no read pass already has.
    this.IsOpen = false;
    this._transport.RunBlocking(new FileSystemProvider.LIBSSH2Action<int>(() => Libssh2Native.libssh2_channel_close(this.dct)), -1);
    this._transport.RunBlocking(new FileSystemProvider.LIBSSH2Action<int>(() => Libssh2Api.Bindings.v1(this.dct)), -1);
  }

  public override void Dispose()
  {
    base.Dispose();
    this.IsOpen = false;
    // Logging and Closed happen only if ReadAvailable has not already done them.
    if (Interlocked.Exchange(ref this.closedFlag, 1) != 0)
      return;
    this.LogClosed();
    this.Closed?.Invoke(this);
  }
  private void LogClosed()
  {
    // Elapsed time runs from construction and is printed in whole milliseconds.
    this._transport.Logger?.Log(string.Format("SSH [{0}] closed after {1:f0} msec", this.channelId, (DateTime.Now - this.openTime).TotalMilliseconds), Constants.Debug);
  }
  public ChannelOptions TerminalMode
  {
    get
    {
      return this.mode;
    }
    set
    {
      // An equal value returns without a call. Otherwise the new mode is stored and sent as its
      // int value, and a nonzero result throws Libssh2Error.
      lock (this.syncRoot)
      {
        if (value == this.mode)
          return;
        this.mode = value;
        int num = this._transport.RunBlocking(new FileSystemProvider.LIBSSH2Action<int>(() => Libssh2Api.Bindings.z(this.dct, (int) value)), -1);
        if (num != 0)
          throw new Libssh2Error(num);
      }
    }
  }
  public event BufferReceivedCallback DataReceived;
  public event ChannelClosedHandler EofReceived;
  /// <summary>
  /// True once the other side has sent EOF on the channel.
  /// </summary>
  public bool EOFReached => eofSignaled || Libssh2Api.Bindings.k1(this.dct) > 0;
  public event ChannelClosedHandler Closed;
  public int Available
  {
    get
    {
      return Libssh2Api.Bindings.t1(this.dct);
    }
  }
  public bool ReadStdErr
  {
    get
    {
      return this.readStdErr;
    }
    set
    {
      this.readStdErr = value;
    }
  }
  protected override int ReadExtended(int streamId, byte[] buffer, int offset, int count)
  {
    // Only a stream-0 read with ReadStdErr set takes this path. Stream-1 chunks go to DataReceived
    // and the loop repeats. For example, 20 bytes of stream 1 followed by 50 of stream 0 raises
    // DataReceived with 20, then returns 50. Any stream-1 data overwrites the same buffer region.
    if (streamId != 0 || !this.ReadStdErr)
      return base.ReadExtended(streamId, buffer, offset, count);
    int readStream;
    int num;
    do
    {
      num = this._transport.ReadAnyStream(this.dct, 1, 0, buffer, offset, count, out readStream);
      if (num > 0 && readStream == 1 && this.DataReceived != null)
        this.DataReceived(this, buffer, offset, num, readStream);
    }
    while (num > 0 && readStream == 1);
    return num;
  }
  private void RaiseClosed()
  {
    // Reads Closed when it runs, not when it was queued.
    this.Closed(this);
  }
}
