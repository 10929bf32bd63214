/*
 * States of a device terminal connection, from connecting to disconnected.
 */
namespace VisualTTY.DeviceTerminal
{

    public enum ConnectionStateEnum
    {
        Connecting,
        Connected,
        Failed,
        Disconnected,
    }

}
