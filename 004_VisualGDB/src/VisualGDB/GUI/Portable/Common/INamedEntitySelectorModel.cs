
/*
 * Declares view-facing contracts for picking remote hosts and COM ports: host items with text,
 * icon and commands, editable host items, connection factories, and COM port entries.
 */
namespace VisualGDB.GUI.Portable.Common
{
    public interface ISelectableRemoteHostItem
    {
        string PrimaryText { get; }
        string SecondaryText { get; }

        RemoteHostSelector.PresentableConnectionList.RemoteHostIcon Icon { get; }

        RemoteHostSelector.PresentableConnectionList.IRemoteHostEditorCommand[] Commands { get; }
    }

    /// <summary>
    /// Adds an editing flag, settable host and user names, and the full variable list to a
    /// selectable host item.
    /// </summary>
    public interface ISelectableVariableBasedRemoteHostItem : ISelectableRemoteHostItem
    {
        bool IsEditing { get; }
        string HostName { get; set; }
        string UserName { get; set; }
        string[] AllVariables { get; }
    }

    /// <summary>
    /// A connection factory shown to the user only through an icon and a text.
    /// </summary>
    public interface IPresentableConnectionFactory
    {
        RemoteHostSelector.PresentableConnectionList.RemoteHostIcon Icon { get; }
        string Text { get; }
    }

    /// <summary>
    /// Pairs COM port info with a separate serial number string.
    /// </summary>
    public interface IPresentableCOMPortItem
    {
        BSPEngine.COMPortInfo Port { get; }
        string SerialNumber { get; }
    }
}
