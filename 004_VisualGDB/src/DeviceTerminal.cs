using System;
using System.IO;
using System.IO.Ports;
using VisualTTY.DeviceTerminal;

/// <summary>
/// An open serial port as a stream of bytes both ways, opened with a device terminal's port
/// settings (speed, data bits, parity, stop bits, flow control); SetDTRRTS drives the control
/// lines that boards use for reset. Disposing closes the port.
/// </summary>
public class DeviceTerminal : Stream
{
	public enum PinControl
	{
		SetDTR,
		ClearDTR,
		SetRTS,
		ClearRTS,
	}

	readonly SerialPort _Port;

	public DeviceTerminal(string portName, DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings settings)
	{
		settings = settings ?? new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();
		_Port = new SerialPort(portName, settings.BaudRate, settings.Parity, settings.DataBits, settings.StopBits) { Handshake = settings.FlowControl };
		_Port.Open();
	}

	public bool DtrEnable
	{
		get => _Port.DtrEnable;
		set => _Port.DtrEnable = value;
	}

	public bool RtsEnable
	{
		get => _Port.RtsEnable;
		set => _Port.RtsEnable = value;
	}

	public void SetDTRRTS(PinControl control)
	{
		switch (control)
		{
			case PinControl.SetDTR:
				DtrEnable = true;
				break;
			case PinControl.ClearDTR:
				DtrEnable = false;
				break;
			case PinControl.SetRTS:
				RtsEnable = true;
				break;
			case PinControl.ClearRTS:
				RtsEnable = false;
				break;
		}
	}

	public override bool CanRead => true;
	public override bool CanSeek => false;
	public override bool CanWrite => true;
	public override long Length => throw new NotSupportedException();
	public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

	public override int Read(byte[] buffer, int offset, int count) => _Port.BaseStream.Read(buffer, offset, count);
	public override void Write(byte[] buffer, int offset, int count) => _Port.BaseStream.Write(buffer, offset, count);
	public override void Flush() => _Port.BaseStream.Flush();
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();

	protected override void Dispose(bool disposing)
	{
		if (disposing)
			_Port.Close();
		base.Dispose(disposing);
	}
}
