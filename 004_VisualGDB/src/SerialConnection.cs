/*
 * Wraps a named serial port as a connection target. The constructor only stores the port name and
 * settings. Open creates a fresh DeviceTerminal, disposing any earlier one, and GetStream hands
 * that same object out as the data stream. Close and Dispose release it and clear the field, so
 * GetStream returns null and SendResetSequence throws until Open is called again.
 * SendResetSequence runs a semicolon-separated script that toggles DTR/RTS, sleeps or writes bytes
 * to the open terminal.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

public partial class SerialConnection : IConnectionTarget, ISerialSession, IDisposable
{
    readonly VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings m_SerialProperties;

    readonly string m_Port;

    DeviceTerminal m_FT2232PortStream;

    public string Name { get { return m_Port; } }

    public SerialConnection(string port, VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings settings)
    {
        m_Port = port;
        m_SerialProperties = settings;
    }

    public string StatusMessage
    {
        get { return "Connecting to " + Name + "..."; }
    }

    public void Open()
    {
        // Reopening disposes the previous terminal first, so only one terminal is kept open.
        if (m_FT2232PortStream != null)
            m_FT2232PortStream.Dispose();

        m_FT2232PortStream = new DeviceTerminal(Name, m_SerialProperties);
    }

    public void Close()
    {
        if (m_FT2232PortStream != null)
        {
            m_FT2232PortStream.Dispose();
            // Clearing the field makes repeated Close calls, such as Dispose after Close, do
            // nothing further.
            m_FT2232PortStream = null;
        }
    }

    public Stream GetStream()
    {
        // Returns null before Open or after Close.
        return m_FT2232PortStream;
    }

    public void Dispose()
    {
        Close();
    }

    public string GetDisplayName(bool bandwidth)
    {
        string rc = Name;

        // Example: port "COM3" with BaudRate 115200 and bandwidth true gives "COM3 (115200 bps)".
        // Null settings or false give just "COM3".
        if (m_SerialProperties != null && bandwidth)
            return string.Format("{0} ({1} bps)", rc, m_SerialProperties.BaudRate);

        return rc;
    }

    public void SendResetSequence(string RESETSequence)
    {
        DeviceTerminal serialPort = m_FT2232PortStream;

        if (serialPort == null)
            throw new Exception("Missing serial port");

        // This is the pause in milliseconds for a bare WAIT. A WAIT:n step replaces it, so later
        // bare WAITs reuse n.
        int delay = 100;

        // Tokens match exactly and case-sensitively. For example, "DTR;WAIT;!DTR" sets DTR, sleeps
        // 100 ms, then clears it.
        foreach (string action in RESETSequence.Split(';'))
            switch (action)
            {
                // Empty tokens come from doubled or trailing semicolons and are skipped.
                case "":
                    break;
                case "DTR":
                    serialPort.SetDTRRTS(DeviceTerminal.PinControl.SetDTR);
                    break;
                case "!DTR":
                    serialPort.SetDTRRTS(DeviceTerminal.PinControl.ClearDTR);
                    break;
                case "RTS":
                    serialPort.SetDTRRTS(DeviceTerminal.PinControl.SetRTS);
                    break;
                case "!RTS":
                    serialPort.SetDTRRTS(DeviceTerminal.PinControl.ClearRTS);
                    break;
                case "WAIT":
                    System.Threading.Thread.Sleep(delay);
                    break;
                default:
                    if (action.StartsWith("WAIT:"))
                    {
                        // For example, "WAIT:250" sleeps 250 ms and sets delay to 250. A
                        // non-numeric value makes int.Parse throw.
                        System.Threading.Thread.Sleep(delay = int.Parse(action.Substring(5)));
                        break;
                    }
                    if (action.StartsWith("SEND:"))
                    {
                        string what = action.Substring(5).Trim();
                        byte[] data;

                        // A leading quote selects an escaped text literal sent as ASCII. Anything
                        // else is parsed as hex bytes.
                        if (what.StartsWith("\""))
                        {
                            what = KeyValueSplitter.Unescape(what);
                            data = Encoding.ASCII.GetBytes(what);
                        }
                        else
                            data = KeyValueSplitter.ParseHex(what);

                        serialPort.Write(data, 0, data.Length);
                        break;
                    }
                    // An unrecognised token stops the sequence, and steps already run stay
                    // applied.
                    throw new Exception("Invalid command in reset sequence: " + action);
            }
    }

    public static BSPEngine.COMPortInfo[] LoadProfiles()
    {
        return ZalmeZa.Terminal.LowLevel.LowLevelSerialPortScanner.EnumerateSerialPortsNative();
    }
}
