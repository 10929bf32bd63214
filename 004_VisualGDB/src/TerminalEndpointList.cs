/*
 * Supplies a terminal view with the endpoints it can connect to and with editable settings for the
 * current connection. The constructor seeds the list from the stored connection, which is either a
 * serial port or a TCP target. While the endpoint selector is open, a timer rescans serial ports
 * so the list follows ports as they appear and disappear. Choosing an endpoint notifies
 * subscribers, closes the selector and switches the connection-specific editor. Edits are held as
 * overrides in a nested model until CommitSettings writes them into the device settings and then
 * saves or reloads the project settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Terminal.LowLevel;
using VisualTTY.DeviceTerminal;
using System.ComponentModel;
using Dravidor.GUI.Portable.Tools;
using BSPEngine;
using VisualGDB;

public partial class TerminalEndpointList : ObservableBase, ITerminalSettingsProvider, IEndpointSelector, INotifyPropertyChanged
{
    /// <summary>
    /// Device settings that the edit overrides fall back to on read and are written into by
    /// ApplyChanges.
    /// </summary>
    DeviceTerminalSettings deviceSettings;
    VisualGDBProjectSettings2 projectSettings;
    string terminalTitle;
    readonly IVariableExpander endpointHost;
    /// <summary>
    /// Enabled only while the selector is open, and stopped again when it closes, so ports are
    /// polled only while the user is choosing.
    /// </summary>
    readonly PortableTimer portRefreshTimer;

    /// <summary>
    /// Keyed by port name, ignoring case, so one port reported with different casing maps to one
    /// endpoint, matching SerialEndpoint.IsSameEndpoint.
    /// </summary>
    readonly Dictionary<string, SerialEndpoint> serialEndpoints = new Dictionary<string, SerialEndpoint>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only by the constructor, from a stored TCP connection; a rescan never touches it.
    /// </summary>
    readonly List<ITerminalEndpoint> tcpEndpoints = new List<ITerminalEndpoint>();

    /// <summary>
    /// Does nothing without project settings. A file name ending in .vgdbsettings is saved in
    /// place, and SaveOrThrow lets its exceptions reach CommitSettings. Any other name is looked up
    /// as a connection of the active session, whose settings are reloaded if one is found.
    /// </summary>
    void SaveSettings()
    {
        var project = projectSettings;
        if (project == null)
            return;

        if(project.SavedFileName.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase))
        {
            project.SaveOrThrow();
            return;
        }

        var remote = AppHost.ActionRunner.ActiveSession.TryGetConnection(project.SavedFileName);
        remote?.ReloadRemoteSettingsNow();
    }   

    public TerminalEndpointList(DeviceTerminalSettings currentSettings, VisualGDBProjectSettings2 projectSettings, string lowLevelLineFormat, IVariableExpander host)
    {
        deviceSettings = currentSettings;
        this.projectSettings = projectSettings;
        terminalTitle = lowLevelLineFormat;

        endpointHost = host;

        // The timer is created disabled; only the EndpointSelectorOpen setter turns it on.
        portRefreshTimer = new PortableTimer(500, OnRefreshTimerElapsed, false);

        // The stored connection decides the first selection: a serial port goes into the
        // dictionary, a TCP target into the TCP list. Any other kind leaves nothing selected.
        var serial = currentSettings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
        if (serial != null)
        {
            advancedSerialSettings = serial.AdvancedSettings;

            endpointHost?.ExpandVariables(serial.ComPortName);
            var serialEP = new SerialEndpoint(host, serial.ComPortName, advancedSerialSettings);
            
            serialEndpoints[serial.ComPortName]  = serialEP;
            selectedEndpoint = serialEP;
        }
        else
        {
            var tcp = currentSettings.Connection as DeviceTerminalSettings.ConnectionSettings.Tcp;
            if (tcp != null)
            {
                var endpoint = new TcpEndpoint(tcp, host);
                tcpEndpoints.Add(endpoint);
                selectedEndpoint = endpoint;
            }
        }

        // This must run before EditableSettingsModel is built, because its SerialSettingsEditor
        // reads BaudRate from this object and clones it.
        if (advancedSerialSettings == null)
            advancedSerialSettings = new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();

        editableSettings = new EditableSettingsModel(this);

        //Update the settings to trigger loading of connection-specific options
        editableSettings.UpdateConnectionSpecific(selectedEndpoint);

        // The selection is assigned to the field directly, so no EndpointSelected handlers run
        // during construction.
        UpdateEndpoints();
    }

    /// <summary>
    /// Rebuilds the public array with serial endpoints first, in dictionary order, then TCP
    /// endpoints. A new array is assigned each time, so Endpoints raises its change notification.
    /// </summary>
    private void UpdateEndpoints()
    {
        List<ITerminalEndpoint> allEndpoints = new List<ITerminalEndpoint>();
        allEndpoints.AddRange(serialEndpoints.Values.ToArray());
        allEndpoints.AddRange(tcpEndpoints);

        Endpoints = allEndpoints.ToArray();
    }

    /// <summary>
    /// Uses mark-and-sweep. Every known serial endpoint is flagged stale, each port the scan
    /// reports is added or refreshed and unflagged, and the ones still flagged are swept. For
    /// example, with COM3 selected, COM4 known and a scan returning COM4 and COM5: COM5 is added,
    /// COM4 is refreshed, and COM3 loses its details but stays listed.
    /// </summary>
    private void RefreshSerialPorts()
    {
        try
        {
            var serialPorts = LowLevelSerialPortScanner.EnumerateSerialPortsNative();

            bool changed = false;
            foreach (var port in serialEndpoints.Values)
                port.IsStale = true;

            foreach (var port in serialPorts)
            {
                SerialEndpoint ep;
                if (!serialEndpoints.TryGetValue(port.Port, out ep))
                {
                    // New ports get the owner's own serial settings object, so baud-rate changes
                    // written to it later are seen by the sessions these endpoints create.
                    ep = new SerialEndpoint(endpointHost, port.Port, advancedSerialSettings);
                    serialEndpoints[port.Port] = ep;
                    changed = true;
                }

                ep.UpdateDetails(true, port);
                ep.IsStale = false;
            }

            // Iterates over a copy, because removing entries while enumerating the dictionary
            // itself would throw.
            foreach (var port in serialEndpoints.ToList())
            {
                if (port.Value.IsStale)
                {
                    if(port.Value == SelectedEndpoint)
                        port.Value.UpdateDetails(false, default(COMPortInfo));  //Mark the port as unavailable but do not remove it
                    else
                    {
                        serialEndpoints.Remove(port.Key);
                        changed = true;
                    }
                }
            }

            // The array is rebuilt only when an entry was added or removed; detail updates notify
            // through each endpoint's own properties.
            if (changed)
                UpdateEndpoints();
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to update serial port list");
        }
    }

    public ITerminalEndpoint[] Endpoints
    {
        get { return endpoints; }
        set
        {
            endpoints = value;
            OnPropertyChanged(nameof(Endpoints));
        }
    }

    public ITerminalEndpoint SelectedEndpoint
    {
        get { return selectedEndpoint; }
        // Subscribers run before anything changes. If any handler throws, the selection is dropped
        // silently and the old endpoint, selector state and editor stay as they were.
        set
        {
            try
            {
                endpointSelected?.Invoke(value);
            }
            catch
            {
                return;
            }

            selectedEndpoint = value;
            OnPropertyChanged(nameof(SelectedEndpoint));

            if (EndpointSelectorOpen)
                EndpointSelectorOpen = false;


            // The null check covers assignments made before editableSettings exists.
            editableSettings?.UpdateConnectionSpecific(value);
        }
    }

    public bool EndpointSelectorOpen
    {
        get { return endpointSelectorOpen; }
        // Opening the selector runs one scan right away instead of waiting for the first timer
        // tick.
        set
        {
            endpointSelectorOpen = value;
            portRefreshTimer.IsEnabled = value;

            if(value)
                RefreshSerialPorts();

            OnPropertyChanged(nameof(EndpointSelectorOpen));
        }
    }

    public TerminalProfile TerminalSettings
    {
        // Builds a new profile from the current device settings on every read; callers get a
        // snapshot, not a live view.
        get
        {
            return new TerminalProfile
            {
                Name = terminalTitle,
                Font = AppHost.ActionRunner.Settings.Common.GUI.RawTerminalTimeLabelFormat,
                WrapLines = (deviceSettings as DeviceTerminalSettingsEx)?.KeepOpenAfterExit ?? false,
                Colors = deviceSettings.Colors,
                LineEnding = deviceSettings.LineEnding,
                Banner = deviceSettings.BackspaceSequence,
                Hex = deviceSettings.HexSettings,
                DisplayMode = deviceSettings.DisplayMode,
                AutoScroll = deviceSettings.TreatLFAsCRLF,
            };
        }
    }

    public IEditableSettings EditableSettings => editableSettings;

    /// <summary>
    /// Saves only when some edit marked the model as changed, so closing an untouched settings
    /// panel writes nothing.
    /// </summary>
    public void CommitSettings()
    {
        if (editableSettings.HasChanges)
        {
            editableSettings.ApplyChanges();
            SaveSettings();
        }
    }

    private void OnRefreshTimerElapsed(object sender, EventArgs e)
    {
        RefreshSerialPorts();
    }

    #region ISerialTerminalSettingsModel
    /// <summary>
    /// Implements a glue code that translates serial port settings between the UI and serialized profile settings.
    /// </summary>
    private class SerialSettingsEditor : ObservableBase, ISerialTerminalSettingsModel, IConnectionSettingsModel, INotifyPropertyChanged
    {
        TerminalEndpointList owner;
        /// <summary>
        /// The baud rate is kept as the raw text the user typed, so invalid text can stay in the
        /// box without touching the settings.
        /// </summary>
        string uncommittedBaudRate;
        DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings mutableSettings;
        bool isEditing;

        public SerialSettingsEditor(TerminalEndpointList parent)
        {
            owner = parent;
            uncommittedBaudRate = owner.advancedSerialSettings.BaudRate.ToString();
            MutableSettings = owner.advancedSerialSettings.Clone();
        }

        public string UncommittedBaudRate
        {
            get { return uncommittedBaudRate; }
            set
            {
                if (uncommittedBaudRate == value)
                    return;

                uncommittedBaudRate = value;
                OnPropertyChanged(nameof(UncommittedBaudRate));
            }
        }

        public DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings MutableSettings
        {
            get { return mutableSettings; }
            private set { mutableSettings = value; OnPropertyChanged(nameof(MutableSettings)); }
        }

        /// <summary>
        /// Setting true starts an edit from a fresh clone. Setting false copies the clone back and
        /// commits only if it differs from the owner's settings.
        /// </summary>
        public bool IsEditing
        {
            get { return isEditing; }
            set
            {
                isEditing = value;
                OnPropertyChanged(nameof(IsEditing));

                if (value)
                    MutableSettings = owner.advancedSerialSettings.Clone();
                else
                {
                    if (!MutableSettings.EqualsTo(owner.advancedSerialSettings))
                    {
                        MutableSettings.CopyTo(owner.advancedSerialSettings);

                        NotifyChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Marks the model changed before committing, because CommitSettings does nothing unless
        /// HasChanges is set. SettingsChanged is raised only after the save has run.
        /// </summary>
        void NotifyChanged()
        {
            owner.editableSettings.MarkChanged();
            owner.CommitSettings();

            owner.settingsChanged?.Invoke(owner, EventArgs.Empty);
        }

        public int[] SuggestedBaudRates => AppHost.SuggestedBaudRates;

        /// <summary>
        /// Text that does not parse as an int is ignored. For example, "115200" against a stored
        /// 9600 updates both the clone and the owner and commits, while "115200" against a stored
        /// 115200 only updates the clone.
        /// </summary>
        public void CommitBaudRate()
        {
            int rate;
            if (int.TryParse(uncommittedBaudRate, out rate))
            {
                MutableSettings.BaudRate = rate;

                if (owner.advancedSerialSettings.BaudRate != rate)
                {
                    owner.advancedSerialSettings.BaudRate = rate;
                    owner.editableSettings.MarkChanged();
                    NotifyChanged();
                }
            }
        }
    }

    /// <summary>
    /// Each of the three options is a nullable override. A null override reads through to the
    /// device settings, and any assignment, even of the same value, marks the model as changed.
    /// </summary>
    private class EditableSettingsModel : ObservableBase, IEditableSettings, INotifyPropertyChanged
    {
        readonly TerminalEndpointList owner;
        bool? clearContentsOverride;
        bool? reconnectOverride;
        bool? echoOverride;
        readonly SerialSettingsEditor serialEditor;
        bool hasChanges;
        IConnectionSettingsModel connectionSpecific;

        public bool HasChanges
        {
            get { return hasChanges; }
            private set { hasChanges = value; }
        }

        public EditableSettingsModel(TerminalEndpointList parent)
        {
            owner = parent;
            serialEditor = new SerialSettingsEditor(parent);
        }

        public void MarkChanged()
        {
            HasChanges = true;
        }

        public bool ClearContentsWhenReconnecting
        {
            get { return clearContentsOverride ?? owner.deviceSettings.ClearContentsWhenReconnecting; }
            set
            {
                clearContentsOverride = value;
                HasChanges = true;
                OnPropertyChanged(nameof(ClearContentsWhenReconnecting));
            }
        }

        public bool ReconnectAutomatically
        {
            get { return reconnectOverride ?? owner.deviceSettings.ReconnectAutomatically; }
            set
            {
                reconnectOverride = value;
                HasChanges = true;
                OnPropertyChanged(nameof(ReconnectAutomatically));
            }
        }

        public bool EchoTypedCharacters
        {
            get { return echoOverride ?? owner.deviceSettings.EchoTypedCharacters; }
            set
            {
                echoOverride = value;
                HasChanges = true;
                OnPropertyChanged(nameof(EchoTypedCharacters));
            }
        }

        public IConnectionSettingsModel ConnectionSpecific
        {
            get { return connectionSpecific; }
            private set
            {
                connectionSpecific = value;
                OnPropertyChanged(nameof(ConnectionSpecific));
            }
        }

        /// <summary>
        /// Writes only the overrides that were set. It keeps them afterwards, so reads still return
        /// them; they now equal the device settings.
        /// </summary>
        public void ApplyChanges()
        {
            if (HasChanges)
            {
                if (clearContentsOverride.HasValue)
                    owner.deviceSettings.ClearContentsWhenReconnecting = clearContentsOverride.Value;
                if (reconnectOverride.HasValue)
                    owner.deviceSettings.ReconnectAutomatically = reconnectOverride.Value;
                if (echoOverride.HasValue)
                    owner.deviceSettings.EchoTypedCharacters = echoOverride.Value;

                HasChanges = false;
            }
        }

        /// <summary>
        /// Serial endpoints share the single serial editor. Any other endpoint has no
        /// connection-specific settings, so the editor is set to null.
        /// </summary>
        internal void UpdateConnectionSpecific(ITerminalEndpoint endpoint)
        {
            if (endpoint is SerialEndpoint)
            {
                ConnectionSpecific = serialEditor;
                return;
            }

            ConnectionSpecific = null;
        }
    }

    /// <summary>
    /// Explicit accessors keep the delegate in a private field, so nested classes can raise it
    /// through the owner.
    /// </summary>
    public event EventHandler SettingsChanged
    {
        add { settingsChanged += value; }
        remove { settingsChanged -= value; }
    }

    public event Action<ITerminalEndpoint> EndpointSelected
    {
        add { endpointSelected += value; }
        remove { endpointSelected -= value; }
    }

    #endregion

    /// <summary>
    /// Common base for endpoints: it stores the host, raises change notifications for the two
    /// detail strings only when they actually change, and gives UpdateDetails a no-op default.
    /// </summary>
    private abstract class EndpointBase : ObservableBase, ITerminalEndpoint
    {
        protected readonly IVariableExpander endpointHost;
        string detail1Value;
        string detail2Value;

        public abstract string Name { get; }
        public abstract LowLevelTerminalEndpointIcon Icon { get; }
        public abstract IEndpointContent Content { get; }
        public abstract bool IsSameEndpoint(ITerminalEndpoint ep);

        public EndpointBase(IVariableExpander host)
        {
            endpointHost = host;
        }

        public virtual string Detail1
        {
            get { return detail1Value; }
            protected set
            {
                if(detail1Value == value)
                    return;

                detail1Value = value;
                OnPropertyChanged(nameof(Detail1));
            }
        }

        public virtual string Detail2
        {
            get { return detail2Value; }
            protected set
            {
                if (detail2Value == value)
                    return;

                detail2Value = value;
                OnPropertyChanged(nameof(Detail2));
            }
        }

        public virtual void UpdateDetails(bool connected, COMPortInfo info)
        {
        }
    }

    private class SerialEndpoint : EndpointBase
    {
        public override LowLevelTerminalEndpointIcon Icon => LowLevelTerminalEndpointIcon.SerialPort;
        public override string Name => portName;

        readonly string portName;

        public SerialEndpoint(IVariableExpander host, string name, DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings advancedSettings) : base(host)
        {
            this.portName = name;
            this.portAdvancedSettings = advancedSettings;
        }

        public override bool IsSameEndpoint(ITerminalEndpoint ep)
        {
            SerialEndpoint rhs = ep as SerialEndpoint;
            return rhs != null && string.Equals(rhs.portName, this.portName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Disconnected clears both details. Connected sets Detail1 to the description in
        /// parentheses, so "USB Serial Device" becomes " (USB Serial Device)". Detail2 is set only
        /// when a USB serial number is found; otherwise it keeps its previous value.
        /// </summary>
        public override void UpdateDetails(bool connected, COMPortInfo info)
        {
            if (!connected)
            {
                Detail1 = null;
                Detail2 = null;
                return;
            }

            Detail1 = " (" + info.Description + ")";

            if (info.InstanceID != null)
            {
                var serial = UsbInstanceId.GetSerialNumber(info.InstanceID);
                if (!string.IsNullOrEmpty(serial))
                    Detail2 = "USB S/N: " + serial;
            }
        }

        /// <summary>
        /// Each read returns a new factory that wraps CreateEndpointSession, which opens the port
        /// with the settings object held by this endpoint.
        /// </summary>
        public override IEndpointContent Content => new TerminalConnectionFactory(new Func<ISerialSession>(CreateEndpointSession));

        ISerialSession CreateEndpointSession()
        {
            return new SerialConnection(portName, portAdvancedSettings);
        }

        readonly DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings portAdvancedSettings;
        bool isPresent;

        /// <summary>
        /// Set and cleared only by RefreshSerialPorts during a scan; it has no meaning outside that
        /// pass.
        /// </summary>
        public bool IsStale
        {
            get { return isPresent; }
            set { isPresent = value; }
        }
    }

    readonly EditableSettingsModel editableSettings;
    ITerminalEndpoint[] endpoints;
    ITerminalEndpoint selectedEndpoint;
    /// <summary>
    /// Shared by the serial editor and by serial endpoints created during rescans; edits mutate
    /// this object in place rather than replacing it.
    /// </summary>
    DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings advancedSerialSettings;
    bool endpointSelectorOpen;

    EventHandler settingsChanged;
    Action<ITerminalEndpoint> endpointSelected;
}
