/*
 * Represents a TCP terminal endpoint built from its connection settings: its name comes from those
 * settings, its content is created by the connection factory with the host's variable expander,
 * and equality is decided by host and port.
 */
using System.ComponentModel;
using ZalmeZa.Terminal.LowLevel;
using VisualTTY.DeviceTerminal;

public partial class TerminalEndpointList : ObservableBase, ITerminalSettingsProvider, IEndpointSelector, INotifyPropertyChanged
{
    class TcpEndpoint : EndpointBase
    {
        DeviceTerminalSettings.ConnectionSettings.Tcp _tcp;

        public TcpEndpoint(DeviceTerminalSettings.ConnectionSettings.Tcp t, BSPEngine.IVariableExpander host) : base(host)
        {
            _tcp = t;
        }

        public override string Name => _tcp.ToString();
        public override LowLevelTerminalEndpointIcon Icon => LowLevelTerminalEndpointIcon.Network;
        /// <summary>
        /// A new content object is created on every access.
        /// </summary>
        public override IEndpointContent Content => TerminalConnectionFactory.Create(_tcp, endpointHost);

        /// <summary>
        /// Hosts are compared ignoring case, so "Board.local":23 matches "board.local":23, while a
        /// different port never matches.
        /// </summary>
        public override bool IsSameEndpoint(ITerminalEndpoint ep) => ep is TcpEndpoint rhs && string.Equals(rhs._tcp.Host, _tcp.Host, System.StringComparison.OrdinalIgnoreCase) && rhs._tcp.Port == _tcp.Port;
    }
}
