/*
 * Provides the view model behind the team settings window, which lets the user choose which local
 * items are copied into a shared team settings folder. The window reloads the team settings engine
 * in interactive mode and binds to a Controller that holds one sub-controller per category: SSH
 * connections, host aliases, per-host settings and toolchains, installed packages, quick debug
 * presets and shared template directories. Each list sub-controller reads local items, applies a
 * text filter and wraps each item in a row object whose IsShared setter adds the item to, or
 * removes it from, the shared settings. Every shared write goes through one edit session that
 * Controller.BeginEditing opens lazily and reuses until the sharing root changes or the window
 * closes. Most setters save both the edit session and the matching local store, and show failures
 * in a dialog instead of letting them reach the binding.
 */
using ManagedLibSSH2.Connections;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using VisualGDB.Add_In;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Packages;
using VisualGDB.Backend.TeamSettings;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.TestEngine;
using VisualGDB.Wizard.Toolchains;
using VisualTTY;
using static MeldeTia.Tools.DataExtensions;
using AuthType = VisualTTY.AuthType;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Interaction logic for TeamSettingsWindow.xaml
    /// </summary>
    public partial class TeamSettingsWindow : Window
    {
        /// <summary>
        /// View model assigned as DataContext; the window owns it and disposes it in OnClosed,
        /// which releases any edit session it still holds.
        /// </summary>
        readonly Controller _Controller;

        public TeamSettingsWindow()
        {
            InitializeComponent();
            // The engine comes from the global action runner, and the window cannot work without
            // it, so construction fails outright instead of showing empty lists.
            var engine = AppHost.ActionRunner.TeamSettings;
            if (engine == null)
                throw new Exception("Team Settings Engine Not Initialized!");
            // The reload runs before the Controller is built because SharedSettingsController
            // captures the engine's settings object in its own constructor.
            engine.Reload(true, TeamSettingsEngine.EngineMode.Interactive);
            DataContext = _Controller = new Controller(engine);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Disposing the controller closes the edit session that BeginEditing may have opened
            // while the window was in use.
            _Controller.Dispose();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Pushes the typed path through the SharedNetworkLocation setter, which throws for a
        /// relative path or when the directory cannot be created; on failure the error is shown and
        /// the first tab is reselected so the path can be corrected.
        /// </summary>
        private void ApplyNewNetworkPath(object sender, RoutedEventArgs e)
        {
            try
            {
                _Controller.SharedNetworkLocation = txtNetworkPath.Text;
            }
            catch (Exception ex)
            {
                Dialogs2.ShowException(ex);
                TabControl.SelectedIndex = 0;
            }
        }

        private void txtNetworkPath_Loaded(object sender, RoutedEventArgs e)
        {
            // The text box is filled once on load; after that its text reaches the controller only
            // through ApplyNewNetworkPath or a tab switch.
            txtNetworkPath.Text = _Controller.SharedNetworkLocation;
        }

        /// <summary>
        /// If the user switches tabs while the path box still has focus, the pending text is
        /// committed first, so the other tabs are built against the new root.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The null-conditional covers the event firing before the named text box field has
                // been assigned.
                if (txtNetworkPath?.IsFocused == true)
                    _Controller.SharedNetworkLocation = txtNetworkPath.Text;
            }
            catch (Exception ex)
            {
                TabControl.SelectedIndex = 0;
                Dialogs2.ShowException(ex);
            }
        }

        /// <summary>
        /// The clicked button's DataContext is the row wrapper; with any other context the cast
        /// gives null and the click does nothing.
        /// </summary>
        private void EditConnection_Click(object sender, RoutedEventArgs e)
        {
            // Errors from the connection editor or the store update are shown in a dialog.
            try
            {
                ((sender as System.Windows.Controls.Button)?.DataContext as Controller.RemoteHostController.Item)?.HandleEdit();
            }
            catch (Exception ex)
            {
                Dialogs2.ShowException(ex);
            }
        }

        /// <summary>
        /// Same dispatch as for connections, but for toolchain rows; a cancelled edit surfaces here
        /// as the OperationCanceledException that ToolchainItem.HandleEdit throws.
        /// </summary>
        private void EditToolchain_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ((sender as System.Windows.Controls.Button)?.DataContext as Controller.HostSettingsController.ToolchainItem)?.HandleEdit();
            }
            catch (Exception ex)
            {
                // Failures here are reported as a warning rather than as an exception dialog.
                Dialogs2.ReportWarning(ex, true);
            }
        }

        /// <summary>
        /// Root view model. It owns the engine reference and the single edit session, and every
        /// sub-controller reaches both through it.
        /// </summary>
        public class Controller : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// Getter returns the engine's sharing root. The setter accepts null or empty to clear
            /// the root; any other value must be absolute and is created if missing. For example,
            /// "teamcfg" throws, while an absent "C:\Team" is created and then applied.
            /// </summary>
            public string SharedNetworkLocation
            {
                get => _Engine.SharingInfo.SharingRoot;
                set
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (!System.IO.Path.IsPathRooted(value))
                            throw new Exception("Team Settings Path (" + value + ") is not absolute.");
                        if (!System.IO.Directory.Exists(value))
                            System.IO.Directory.CreateDirectory(value);
                    }
                    var info = _Engine.SharingInfo;
                    // The block runs only for a real change, so setting the same root again keeps
                    // the open session and raises no notifications.
                    if (info.SharingRoot != value)
                    {
                        // The open session was opened against the old root, so it is disposed and
                        // cleared; the next BeginEditing then opens one for the new root.
                        _EditHolder?.Dispose();
                        _EditHolder = null;
                        info.SharingRoot = value;
                        _Engine.SharingInfo = info;
                        // Notifications for all six sub-controller properties make their bindings
                        // read them again after the root has changed.
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RemoteHosts"));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HostAliases"));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HostSettings"));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Packages"));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("QuickDebug"));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SharedSettings"));
                    }
                }
            }

            public Visibility EditionHintVisibility
            {
                get
                {
                    // The hint is shown only when the license cannot switch to the standard
                    // edition.
                    if (!LicenseExpiry.CanSwitchToStandardEdition)
                        return Visibility.Visible;
                    else
                        return Visibility.Collapsed;
                }
            }

            /// <summary>
            /// Set once the user agrees to share a password in plain form, so the question is asked
            /// at most once for each Controller instance.
            /// </summary>
            bool _PasswordWarningShown;

            /// <summary>
            /// Returns true when password sharing may go ahead. Returns false when the user answers
            /// no, and in that case the flag stays unset so the question is asked again next time.
            /// </summary>
            bool ShowPasswordWarning()
            {
                if (_PasswordWarningShown)
                    return true;

                if (!Dialogs2.AskYesNo("Sharing the password with other users will store it in an unencrypted form in " + SharedNetworkLocation +
                        ".\nIt is recommended to restrict the access to that folder via Windows Security.\nProceed with sharing the password?"))
                    return false;

                _PasswordWarningShown = true;
                return true;
            }

            public bool EnableSettingSharing
            {
                get => _Engine.SharingInfo.Enabled;
                // Reads the engine's sharing info, sets the enabled flag and assigns it back
                // through the engine's SharingInfo setter, then notifies the binding.
                set
                {
                    var info = _Engine.SharingInfo;
                    info.Enabled = value;
                    _Engine.SharingInfo = info;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EnableSettingSharing"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// The sub-controllers are created once in the constructor and each keeps a back
            /// reference to this Controller for BeginEditing and the engine.
            /// </summary>
            public RemoteHostController RemoteHosts { get; private set; }
            public HostAliasController HostAliases { get; private set; }
            public HostSettingsController HostSettings { get; private set; }
            public SharedPackageController Packages { get; private set; }
            public QuickDebugController QuickDebug { get; private set; }
            public SharedSettingsController SharedSettings { get; private set; }
            readonly TeamSettingsEngine _Engine;

            internal Controller(TeamSettingsEngine teamSettingsEngine)
            {
                _Engine = teamSettingsEngine;
                RemoteHosts = new RemoteHostController(this);
                HostAliases = new HostAliasController(this);
                HostSettings = new HostSettingsController(this);
                Packages = new SharedPackageController(this);
                QuickDebug = new QuickDebugController(this);
                SharedSettings = new SharedSettingsController(this);
            }

            /// <summary>
            /// Every connection in the local SSH store, shared or not.
            /// </summary>
            public IEnumerable<SSHConnectionSettings> AllConnections => AppHost.ActionRunner.Stores.SshSettingsStore.Connections;
            /// <summary>
            /// One edit session shared by all sub-controllers. It is null until the first
            /// BeginEditing call and is reset when the sharing root changes.
            /// </summary>
            TeamSettingsEngine.SettingsEditSession _EditHolder;

            /// <summary>
            /// Opens the session on first use and returns the same one afterwards, so edits from
            /// different rows build up in one session, each followed by its own Save call.
            /// </summary>
            public TeamSettingsEngine.SettingsEditSession BeginEditing()
            {
                if (_EditHolder == null)
                    _EditHolder = _Engine.BeginEditing();
                return _EditHolder;
            }

            public void Dispose()
            {
                // Releases the session if one is open; the field itself is not cleared.
                _EditHolder?.Dispose();
            }


            /// <summary>
            /// Base class for the filtered list tabs. Subclasses supply the source items, a match
            /// test and a wrapper for each row. The filter and collection logic here is shared by
            /// all of them.
            /// </summary>
            public abstract class ItemControllerWithFilter<_ItemType>
            {
                protected readonly Controller _Controller;

                public ItemControllerWithFilter(Controller controller) => _Controller = controller;

                string _Filter;

                /// <summary>
                /// Rebuilds FilteredItems from scratch: it clears the collection, enumerates
                /// RawItems again, so the source is re-read on every change, and adds wrapped items
                /// that match. A null or empty filter keeps every item. For example, "dev" on
                /// connections "root@devbox" and "pi@rpi" keeps only the first.
                /// </summary>
                public string Filter
                {
                    get => _Filter;
                    set
                    {
                        _Filter = value;
                        FilteredItems.Clear();

                        foreach (var item in RawItems)
                            if (_Filter.IsNullOrEmpty() || FilterItem(_Filter, item))
                                FilteredItems.Add(WrapItem(item));
                    }
                }

                ObservableCollection<object> _FilteredItems;
                /// <summary>
                /// The collection is created on first access and filled by reassigning the current
                /// filter, which is null at that point, so every item is listed. Later accesses
                /// return the same instance, so bindings see Clear and Add as collection change
                /// events.
                /// </summary>
                public ObservableCollection<object> FilteredItems
                {
                    get
                    {
                        if (_FilteredItems == null)
                        {
                            _FilteredItems = new ObservableCollection<object>();
                            Filter = _Filter;
                        }

                        return _FilteredItems;
                    }
                }

                /// <summary>
                /// Enumerated again on each filter change, so implementations should read the
                /// current source rather than a cached list.
                /// </summary>
                protected abstract IEnumerable<_ItemType> RawItems { get; }
                /// <summary>
                /// Called only with a non-empty filter text.
                /// </summary>
                protected abstract bool FilterItem(string text, _ItemType item);
                /// <summary>
                /// Returns the row object the UI binds to; a new wrapper is created on every
                /// rebuild.
                /// </summary>
                protected abstract object WrapItem(_ItemType item);
            }

            /// <summary>
            /// Lists local SSH connections. Shared copies of these connections are matched by host
            /// name and user name together.
            /// </summary>
            public class RemoteHostController : ItemControllerWithFilter<SSHConnectionSettings>
            {
                public RemoteHostController(Controller controller) : base(controller)
                {
                }

                protected override IEnumerable<SSHConnectionSettings> RawItems => AppHost.ActionRunner.Stores.SshSettingsStore.Connections;

                protected override bool FilterItem(string text, SSHConnectionSettings conn)
                {
                    // Matches against "user@host", so the filter can hit the user, the host or the
                    // '@', ignoring case.
                    return (conn.UserName + "@" + conn.HostName).IndexOf(text, StringComparison.InvariantCultureIgnoreCase) != -1;
                }

                protected override object WrapItem(SSHConnectionSettings item) => new Item(_Controller, item);

                public class Item : INotifyPropertyChanged
                {
                    /// <summary>
                    /// Key passed to PasswordProtector.DecryptPassword when a saved connection
                    /// password is turned into text for sharing.
                    /// </summary>
                    const string PasswordEncryptionKey = "<password-encryption-key>";

                    Controller _Controller;
                    SSHConnectionSettings _Conn;

                    public event PropertyChangedEventHandler PropertyChanged;

                    public Item(Controller controller, SSHConnectionSettings conn)
                    {
                        _Controller = controller;
                        _Conn = conn;
                        // Finds the shared entry with the same host and user in the engine's
                        // loaded settings. The share-password box starts checked only when that
                        // entry already carries a password; with no settings object or no match it
                        // stays unchecked.
                        var sc = _Controller._Engine.TheSettingsObject?.SharedConnections?.FirstOrDefault(c => c.Settings.HostName == _Conn.HostName && c.Settings.UserName == _Conn.UserName);
                        if (sc != null)
                            _SharePassword = sc?.Password != null;
                    }

                    public override string ToString() => _Conn.UserName + "@" + _Conn.HostName;

                    /// <summary>
                    /// Password sharing is offered only for password authentication on a shared
                    /// connection; the IsShared setter raises a change for this property.
                    /// </summary>
                    public bool CanSharePassword => _Conn.AuthenticationType == AuthType.Password && IsShared;
                    /// <summary>
                    /// Caption describing how the connection authenticates; for OpenSSH keys it
                    /// includes the key file path.
                    /// </summary>
                    public string AuthenticationType
                    {
                        get
                        {
                            switch (_Conn.AuthenticationType)
                            {
                                case AuthType.OpenSSHKey:
                                    return "private key in " + _Conn.ExplicitKeyFile;
                                case AuthType.PublicKey:
                                    return "private key";
                                case AuthType.Password:
                                    return "saved password";
                                default:
                                    return "Unknown authentication mode";
                            }
                        }
                    }

                    public string AuthenticationHint => " (" + AuthenticationType + ")";

                    /// <summary>
                    /// Shared entries are keyed by the host and user pair. Sharing replaces a
                    /// matching entry or appends a new one, and unsharing removes the match if
                    /// present. The session is saved before the local flag is set and the
                    /// connection saved, so a failing shared save leaves the local flag unchanged.
                    /// </summary>
                    public bool IsShared
                    {
                        get
                        {
                            return _Conn.IsShared;
                        }

                        set
                        {
                            if (value == _Conn.IsShared)
                                return;

                            var editor = _Controller.BeginEditing();
                            var index = editor.Settings.SharedConnections.IndexOf(c => c.Settings.HostName == _Conn.HostName && c.Settings.UserName == _Conn.UserName);
                            if (value)
                            {
                                // The new entry wraps the connection with no password; password
                                // sharing is a separate step through SharePassword.
                                var newConn = new VisualGDBTeamSettings.SharedSSHConnectionSettings { Settings = _Conn };
                                if (index != null)
                                    editor.Settings.SharedConnections[index.Value] = newConn;
                                else
                                    editor.Settings.SharedConnections.Add(newConn);
                            }
                            else if (index != null)
                                editor.Settings.SharedConnections.RemoveAt(index.Value);
                            
                            editor.Save();
                            _Conn.IsShared = value;
                            _Conn.Save();
                            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSharePassword)));
                        }
                    }

                    bool _SharePassword;
                    /// <summary>
                    /// Enabling or disabling password sharing is ignored unless the connection is
                    /// shared, uses a password and has a shared entry. Enabling asks the one-time
                    /// warning, decrypts the saved password and stores its UTF-8 bytes in the
                    /// shared entry. Disabling clears those bytes. The field changes only after the
                    /// save.
                    /// </summary>
                    public bool SharePassword
                    {
                        get => _SharePassword;
                        set
                        {
                            if (value == _SharePassword)
                                return;
                            if (!IsShared || _Conn.AuthenticationType != AuthType.Password)
                                return;
                            var editor = _Controller.BeginEditing();
                            var index = editor.Settings.SharedConnections.IndexOf(c => c.Settings.HostName == _Conn.HostName && c.Settings.UserName == _Conn.UserName);
                            if (index == null)
                                return;
                            if(value)
                            {
                                // Declining the warning returns without touching the shared entry
                                // or the field.
                                if (!_Controller.ShowPasswordWarning())
                                    return;
                                var decryptedPassword = PasswordProtector.DecryptPassword(_Conn.EncryptedSavedPassword, PasswordEncryptionKey);
                                editor.Settings.SharedConnections[index.Value].Password = Encoding.UTF8.GetBytes(decryptedPassword);
                            }
                            else
                                editor.Settings.SharedConnections[index.Value].Password = null;

                            editor.Save();
                            _SharePassword = value;
                        }
                    }

                    /// <summary>
                    /// Opens the connection editor. If the user accepts, _Conn is replaced with the
                    /// edited connection and the local store is updated. For a connection that was
                    /// shared, the shared entry is then found by the old host and user, because an
                    /// edit that renamed either would make a lookup by the new values miss it.
                    /// </summary>
                    internal void HandleEdit()
                    {
                        var result = TempFileCleaner.EditConnection(TempFileCleaner.OwnerWindow, _Conn, null, null);
                        if (result.Accepted)
                        {
                            var wasShared = _Conn.IsShared;
                            var oldHostName = _Conn.HostName;
                            var oldUserName = _Conn.UserName;
                            _Conn = result.EditedConnection;
                            _Conn.IsShared = IsShared;
                            AppHost.ActionRunner.Stores.SshSettingsStore.UpdateConnection(_Conn, null);

                            if (wasShared)
                            {
                                var editor = _Controller.BeginEditing();
                                var index = editor.Settings.SharedConnections.IndexOf(c => c.Settings.HostName == oldHostName && c.Settings.UserName == oldUserName);
                                // A shared connection without a matching entry is treated as an
                                // error, which EditConnection_Click shows to the user.
                                if (index == null)
                                    throw new Exception("Could not find a shared connection corresponding to the edited connection");
                                var sc = editor.Settings.SharedConnections[index.Value];
                                sc.Settings = _Conn;
                                // The password is refreshed only if it was already being shared.
                                // It is decrypted again from the edited connection so the shared
                                // copy follows a changed password, and it is cleared if the edited
                                // connection has no saved password.
                                if (sc.Password != null)
                                {
                                    if (_Conn.EncryptedSavedPassword != null)
                                    {
                                        var decryptedPassword = PasswordProtector.DecryptPassword(_Conn.EncryptedSavedPassword, PasswordEncryptionKey);
                                        sc.Password = Encoding.UTF8.GetBytes(decryptedPassword);
                                    }
                                    else
                                        sc.Password = null;
                                }
                                editor.Save();
                                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSharePassword)));
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Lists host aliases from the local alias store, filtered by alias name; shared copies
            /// are matched by name alone.
            /// </summary>
            public class HostAliasController : ItemControllerWithFilter<AliasDatabase.AliasRecord>
            {
                public HostAliasController(Controller controller) : base(controller)
                {
                }

                protected override IEnumerable<AliasDatabase.AliasRecord> RawItems => AppHost.ActionRunner.Stores.AliasStore.GetAllAliases();

                protected override bool FilterItem(string text, AliasDatabase.AliasRecord item) => item.AliasName.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) != -1;

                protected override object WrapItem(AliasDatabase.AliasRecord item) => new Item(_Controller, item);

                public class Item
                {
                    Controller _Controller;
                    AliasDatabase.AliasRecord _Alias;

                    public Item(Controller controller, AliasDatabase.AliasRecord alias)
                    {
                        _Controller = controller;
                        _Alias = alias;
                    }

                    public override string ToString() => _Alias.AliasName;

                    public bool IsShared
                    {
                        get
                        {
                            return _Alias.IsShared;
                        }

                        // The local flag is set before the list change, so the shared copy stored
                        // by reference carries the new flag. The order is: update the shared list,
                        // save the session, then update and save the alias store. Any failure is
                        // shown in a dialog and stops the remaining steps.
                        set
                        {
                            try
                            {
                                if (value == _Alias.IsShared)
                                    return;

                                var editor = _Controller.BeginEditing();
                                var index = editor.Settings.SharedAliases.IndexOf(c => c.AliasName == _Alias.AliasName);
                                _Alias.IsShared = value;

                                if (value)
                                {
                                    if (index != null)
                                        editor.Settings.SharedAliases[index.Value] = _Alias;
                                    else
                                        editor.Settings.SharedAliases.Add(_Alias);
                                }
                                else if (index != null)
                                    editor.Settings.SharedAliases.RemoveAt(index.Value);

                                editor.Save();
                                AppHost.ActionRunner.Stores.AliasStore.UpdateAlias(_Alias, true);
                                AppHost.ActionRunner.Stores.AliasStore.Save();
                            }
                            catch(Exception ex)
                            {
                                Dialogs2.ShowException(ex);
                            }
                        }
                    }

                    /// <summary>
                    /// Getter returns the local SSH connection whose host and user match the alias
                    /// target, or null if none does. The setter ignores null, points the alias at
                    /// the chosen host over SSH and saves the alias store, then replaces the shared
                    /// copy by name when the alias is shared.
                    /// </summary>
                    public SSHConnectionSettings Target
                    {
                        get => AppHost.ActionRunner.Stores.SshSettingsStore.Connections.FirstOrDefault(c => c.HostName == _Alias.Target.HostName && c.UserName == _Alias.Target.UserName);
                        set
                        {
                            if(value == null)
                                return;
                            try
                            {
                                _Alias.Target = new RemoteHostSettings
                                {
                                    Transport = TransportType.SSH, 
                                    UserName = value.UserName, 
                                    HostName = value.HostName,
                                };
                                // The local store is saved before the shared copy is looked up, so
                                // the local change stays even if updating the shared copy fails.
                                AppHost.ActionRunner.Stores.AliasStore.UpdateAlias(_Alias, true);
                                AppHost.ActionRunner.Stores.AliasStore.Save();
                                if (_Alias.IsShared)
                                {
                                    var editor = _Controller.BeginEditing();
                                    var index = editor.Settings.SharedAliases.IndexOf(c => c.AliasName == _Alias.AliasName);
                                    if (index == null)
                                        throw new Exception("Failed to locate shared alias");
                                    editor.Settings.SharedAliases[index.Value] = _Alias;
                                    editor.Save();
                                }
                            }
                            catch (Exception ex)
                            {
                                Dialogs2.ShowException(ex);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Per-host data merged from two sources. A host found in only one of them has the
            /// other field left null.
            /// </summary>
            public class PerHostInfo
            {
                public string HostName;
                public HostConfiguration.HostSettings RelatedSettings;
                public ManagedToolchain[] Toolchains;
            }

            public class HostSettingsController : ItemControllerWithFilter<PerHostInfo>
            {
                public HostSettingsController(Controller controller) : base(controller)
                {
                }

                /// <summary>
                /// Builds a dictionary keyed by host name from host settings and then from
                /// toolchains grouped by host, creating an empty entry on first sight. For example,
                /// host "a" with settings only and host "b" with toolchains only give two entries,
                /// one with no Toolchains and one with no RelatedSettings. It is rebuilt on every
                /// enumeration.
                /// </summary>
                protected override IEnumerable<PerHostInfo> RawItems
                {
                    get
                    {
                        var dict = new Dictionary<string, PerHostInfo>();
                        foreach (var info in AppHost.ActionRunner.Stores.HostDirectoryResolver.GetAllHostSettings())
                            dict.GetOrInsertNew(info.HostName).RelatedSettings = info;
                        foreach(var kv in AppHost.FrameworkCatalog.Toolchains.GetToolchainsByHost())
                            dict.GetOrInsertNew(kv.Key.HostName).Toolchains = kv.Value;
                        // The key is copied into HostName because entries created by
                        // GetOrInsertNew start without one.
                        foreach (var kv in dict)
                            kv.Value.HostName = kv.Key;
                        return dict.Values;
                    }
                }

                protected override bool FilterItem(string text, PerHostInfo item) => item.HostName.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) != -1;

                protected override object WrapItem(PerHostInfo item) => new Item(_Controller, item);

                /// <summary>
                /// Row for one custom toolchain of a host. Shared copies live in that host's
                /// SharedHostSettings entry, which is reached through the owning host Item.
                /// </summary>
                public class ToolchainItem
                {
                    readonly Controller _Controller;
                    readonly ManagedToolchain _Toolchain;
                    readonly Item _Item;

                    public ToolchainItem(Controller controller, ManagedToolchain t, Item item)
                    {
                        _Controller = controller;
                        _Toolchain = t;
                        _Item = item;
                    }

                    public override string ToString() => _Toolchain.ToString();

                    public bool IsShared
                    {
                        get => _Toolchain.CustomToolchain.IsShared;
                        // The host's shared entry is created only when sharing. When unsharing a
                        // toolchain whose host has no shared entry, only the local flag is cleared
                        // and nothing is saved. Otherwise the copy is replaced, appended or
                        // removed, the session is saved, and the local link is recreated.
                        set
                        {
                            try
                            {
                                if (value == _Toolchain.CustomToolchain.IsShared)
                                    return;

                                var editor = _Controller.BeginEditing();
                                var settingsObject = _Item.ProvideSettingsObject(editor, value);
                                _Toolchain.CustomToolchain.IsShared = value;
                                if (settingsObject != null)
                                {
                                    // A shared toolchain matches on UniqueID and, unless that ID
                                    // is version-agnostic, also on version. For example, two
                                    // installed versions of one version-dependent toolchain are
                                    // shared as separate entries.
                                    var index = settingsObject.Toolchains.IndexOf(t => t.Toolchain?.UniqueID == _Toolchain.UniqueID && (HostResolver.IsVersionAgnosticID(_Toolchain.UniqueID) || t.Version.Equals(_Toolchain.Key.Version)));
                                    if (value)
                                    {
                                        if (index != null)
                                            settingsObject.Toolchains[index.Value] = _Toolchain.CustomToolchain;
                                        else
                                            settingsObject.Toolchains.Add(_Toolchain.CustomToolchain);
                                    }
                                    else if (index != null)
                                        settingsObject.Toolchains.RemoveAt(index.Value);
                                    editor.Save();
                                    _Toolchain.CreateLinkUnderLocalAppData(true);
                                }
                            }
                            catch (Exception ex)
                            {
                                Dialogs2.ShowException(ex);
                            }
                        }
                    }

                    /// <summary>
                    /// The editor works on a clone, so cancelling leaves the original unchanged and
                    /// throws OperationCanceledException to end the click. The first SSH connection
                    /// for the host, if any, is passed as the remote context; otherwise null is
                    /// passed.
                    /// </summary>
                    public void HandleEdit()
                    {
                        var clone = _Toolchain.CustomToolchain.Toolchain.Clone();
                        var conn = AppHost.ActionRunner.Stores.SshSettingsStore.GetSSHConnections(_Item.HostName).FirstOrDefault();
                        RemoteHostSettings ac = null;
                        if (conn != null)
                            ac = new RemoteHostSettings { HostName = conn.HostName, UserName = conn.UserName, Transport = TransportType.SSH };
                        if (!HostResolver.EditToolchain(clone, ac, false))
                            throw new OperationCanceledException();

                        // After acceptance the clone replaces the toolchain. A shared toolchain
                        // then has its shared copy replaced or appended, creating the host's entry
                        // if needed, and the local link is refreshed whether or not it is shared.
                        _Toolchain.CustomToolchain.Toolchain = clone;

                        if (_Toolchain.CustomToolchain.IsShared)
                        {
                            var editor = _Controller.BeginEditing();
                            var settingsObject = _Item.ProvideSettingsObject(editor, true);
                            var index = settingsObject.Toolchains.IndexOf(t => t.Toolchain?.UniqueID == _Toolchain.UniqueID && (HostResolver.IsVersionAgnosticID(_Toolchain.UniqueID) || t.Version.Equals(_Toolchain.Key.Version)));
                            if (index != null)
                                settingsObject.Toolchains[index.Value] = _Toolchain.CustomToolchain;
                            else
                                settingsObject.Toolchains.Add(_Toolchain.CustomToolchain);
                            editor.Save();
                        }
                        _Toolchain.CreateLinkUnderLocalAppData(true);
                    }
                }

                /// <summary>
                /// Row for one host. It exposes the host's custom toolchains and whether its common
                /// host settings are shared.
                /// </summary>
                public class Item
                {
                    Controller _Controller;
                    PerHostInfo _Info;
                    public ToolchainItem[] Toolchains { get; private set; }

                    private bool HasToolchains => Toolchains.Length != 0;
                    private bool HasComonSettings => _Info.RelatedSettings.Valid;

                    /// <summary>
                    /// The toolchain list is collapsed for hosts with no custom toolchains.
                    /// </summary>
                    public Visibility ToolchainListVisibility => HasToolchains ? Visibility.Visible : Visibility.Collapsed;

                    public Item(Controller controller, PerHostInfo info)
                    {
                        _Controller = controller;
                        _Info = info;
                        // Only toolchains with a CustomToolchain become rows; EnsureNotNull turns
                        // a missing array into an empty one for hosts that have settings only.
                        Toolchains = info.Toolchains.EnsureNotNull().Where(t => t.CustomToolchain != null).Select(t => new ToolchainItem(_Controller, t, this)).ToArray();
                    }

                    public override string ToString() => _Info.HostName;
                    /// <summary>
                    /// Looks up the shared entry for this host by name. If it is missing and
                    /// creation is allowed, a new empty entry is appended and the session is saved
                    /// at once; otherwise null is returned.
                    /// </summary>
                    public SharedHostSettings ProvideSettingsObject(TeamSettingsEngine.SettingsEditSession editor, bool createIfMissing)
                    {
                        var found = editor.Settings?.SharedHostSettings?.FirstOrDefault(h => h.HostName == _Info.HostName);
                        if (found != null)
                            return found;
                        if (!createIfMissing)
                            return null;
                        var newSettings = new SharedHostSettings { HostName = _Info.HostName };
                        editor.Settings.SharedHostSettings.Add(newSettings);
                        editor.Save();
                        return newSettings;
                    }

                    public bool ShareCommonSettings
                    {
                        get => _Info.RelatedSettings.IsShared;
                        // Unsharing a host that has no shared entry returns early and leaves the
                        // local flag as it is. Sharing places the local settings object in the
                        // host entry; unsharing sets it to null but keeps the entry, which may
                        // still hold shared toolchains. After the session is saved, the host
                        // directory resolver is updated and saved.
                        set
                        {
                            try
                            {
                                if (value == _Info.RelatedSettings.IsShared)
                                    return;

                                var editor = _Controller.BeginEditing();
                                var hostSettings = ProvideSettingsObject(editor, value);
                                if (hostSettings == null)
                                    return;

                                if (value)
                                    hostSettings.RelatedSettings = _Info.RelatedSettings;
                                else
                                    hostSettings.RelatedSettings = null;
                                _Info.RelatedSettings.IsShared = value;
                                editor.Save();
                                AppHost.ActionRunner.Stores.HostDirectoryResolver.UpdateHostSettings(_Info.HostName, _Info.RelatedSettings);
                                AppHost.ActionRunner.Stores.HostDirectoryResolver.Save();
                            }
                            catch (Exception ex)
                            {
                                Dialogs2.ShowException(ex);
                            }
                        }
                    }
                    public string HostName => _Info.HostName;
                }
            }

            /// <summary>
            /// Holds one controller per package kind, in a fixed order; each one's ToString
            /// supplies its caption.
            /// </summary>
            public class SharedPackageController
            {
                Controller _Controller;
                public List<object> Controllers { get; } = new List<object>();

                public SharedPackageController(Controller controller)
                {
                    _Controller = controller;
                    Controllers.Add(new ToolchainController(controller));
                    Controllers.Add(new BSPController(controller));
                    Controllers.Add(new EDPController(controller));
                    Controllers.Add(new EFPController(controller));
                    Controllers.Add(new TESTFWController(controller));
                }

                /// <summary>
                /// Lists packages from the cached catalog that are installed locally and tracks
                /// which of them are shared by SharedPackageID. With _IgnoreVersions the ID carries
                /// a null version, so sharing covers every version of the package.
                /// </summary>
                public abstract class ItemControllerBase<_ItemType> : ItemControllerWithFilter<_ItemType> where _ItemType : DownloadablePackageCatalog.PackageSummary
                {
                    /// <summary>
                    /// Filled on the first IsPackageInstalled call and kept for the controller's
                    /// lifetime, so later filter rebuilds do not rescan installed packages.
                    /// </summary>
                    HashSet<SharedPackageID> _InstalledIDs;
                    readonly bool _IgnoreVersions;

                    public ItemControllerBase(Controller controller, bool ignoreVersions) : base(controller)
                    {
                        _IgnoreVersions = ignoreVersions; ;
                    }

                    protected abstract HashSet<SharedPackageID> GetInstalledPackageIDs();

                    protected virtual string FormatVersion(_ItemType item) => "Version " + item.PackageVersion;

                    /// <summary>
                    /// Adds the ID to both the team's SharedPackages and the global
                    /// InstalledSharedPackages, skipping duplicates, or removes it from both, then
                    /// saves. For example, a version-aware package gives ("X", "1.2"), while a
                    /// version-ignoring one gives ("X", null).
                    /// </summary>
                    protected virtual void SetPackageSharing(_ItemType item, bool isShared)
                    {
                        if (isShared == IsPackageShared(item))
                            return;
                        var editHolder = _Controller.BeginEditing();
                        var id = new SharedPackageID(item.PackageID, _IgnoreVersions ? null : item.PackageVersion);
                        if (isShared)
                        {
                            if (!editHolder.Settings.SharedPackages.Contains(id))
                                editHolder.Settings.SharedPackages.Add(id);
                            if (!editHolder.GlobalSettings.InstalledSharedPackages.Contains(id))
                                editHolder.GlobalSettings.InstalledSharedPackages.Add(id);
                        }
                        else
                        {
                            editHolder.Settings.SharedPackages.Remove(id);
                            editHolder.GlobalSettings.InstalledSharedPackages.Remove(id);
                        }

                        editHolder.Save();
                    }

                    /// <summary>
                    /// Reads the engine's GlobalSettings rather than the session; with versions
                    /// ignored, any entry with the same package ID counts. A result with a null ID
                    /// means nothing matched.
                    /// </summary>
                    bool IsPackageShared(_ItemType item)
                    {
                        SharedPackageID found;
                        if (_IgnoreVersions)
                            found = _Controller._Engine.GlobalSettings.InstalledSharedPackages.FirstOrDefault(p => p.ID == item.PackageID);
                        else
                            found = _Controller._Engine.GlobalSettings.InstalledSharedPackages.FirstOrDefault(p => p.ID == item.PackageID && p.Version == item.PackageVersion);
                        return found.ID != null;
                    }

                    protected override object WrapItem(_ItemType item) => new Item(this, item);
                    protected override bool FilterItem(string text, _ItemType item) => item.PackageDescription.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) != -1;

                    protected override IEnumerable<_ItemType> RawItems
                    {
                        get
                        {
                            // Reads the cached catalog only; a null catalog gives an empty
                            // sequence, and OfType keeps summaries of this controller's package
                            // kind.
                            return (PackageCatalogProvider.GetCatalog(false, PackageCatalogProvider.CatalogSource.Cached)?.Packages).EnsureNotNull().OfType<_ItemType>().Where(IsPackageInstalled);
                        }
                    }

                    /// <summary>
                    /// Membership is tested with the same ID shape that SetPackageSharing builds,
                    /// with or without a version.
                    /// </summary>
                    private bool IsPackageInstalled(_ItemType pkg)
                    {
                        if (_InstalledIDs == null)
                            _InstalledIDs = GetInstalledPackageIDs();
                        if (_IgnoreVersions)
                            return _InstalledIDs.Contains(new SharedPackageID(pkg.PackageID, null));
                        else
                            return _InstalledIDs.Contains(new SharedPackageID(pkg.PackageID, pkg.PackageVersion));
                    }

                    /// <summary>
                    /// Row for one package; IsShared goes straight to the owning controller's
                    /// lookup and update.
                    /// </summary>
                    class Item
                    {
                        ItemControllerBase<_ItemType> _Controller;
                        _ItemType _Item;

                        public Item(ItemControllerBase<_ItemType> itemControllerBase, _ItemType item)
                        {
                            _Controller = itemControllerBase;
                            _Item = item;
                        }

                        public bool IsShared
                        {
                            get => _Controller.IsPackageShared(_Item);
                            set => _Controller.SetPackageSharing(_Item, value);
                        }

                        public string Name => _Item.PackageDescription;
                        public string VersionHint => _Controller.FormatVersion(_Item);
                    }
                }

                /// <summary>
                /// Version-aware toolchain packages. Only toolchains with a BSPToolchain count as
                /// installed, and the caption shows the GCC and GDB versions instead of the package
                /// version.
                /// </summary>
                public class ToolchainController : ItemControllerBase<DownloadablePackageCatalog.ToolchainSummary>
                {
                    public ToolchainController(Controller controller) : base(controller, false)
                    {
                    }

                    public override string ToString() => "Toolchains";

                    protected override HashSet<SharedPackageID> GetInstalledPackageIDs()
                    {
                        return AppHost.FrameworkCatalog.Toolchains.AllToolchains.Where(t => t.BSPToolchain != null).Select(TeamSettingsEngine.GetPackageIDFull).ToHashSet();
                    }

                    protected override string FormatVersion(DownloadablePackageCatalog.ToolchainSummary item)
                    {
                        return "GCC " + item.GCCVersion + ", GDB " + item.GDBVersion;
                    }
                }

                /// <summary>
                /// Version-aware BSP packages. Sharing a BSP that is loaded as a single-version
                /// copy first asks the user and converts it to a multi-version installation;
                /// declining cancels the change. Unsharing goes straight to the base logic.
                /// </summary>
                public class BSPController : ItemControllerBase<DownloadablePackageCatalog.BSPSummary>
                {
                    public BSPController(Controller controller) : base(controller, false)
                    {
                    }

                    protected override void SetPackageSharing(DownloadablePackageCatalog.BSPSummary item, bool isShared)
                    {
                        if(isShared)
                        {
                            var loadedBSP = AppHost.FrameworkCatalog.FindAllLoadedBSPs().FirstOrDefault(b => b.BSP.PackageID == item.PackageID);
                            if(loadedBSP != null && loadedBSP.MultiVersionContext == null)
                            {
                                if (!Dialogs2.AskYesNoWarning("Sharing this BSP will enable side-by-side installation of multiple versions of this BSP. Proceed?"))
                                    return;
                                SideBySideInstaller.ConvertLocalCopyToMultiVersion(loadedBSP);
                            }
                        }
                        base.SetPackageSharing(item, isShared);
                    }

                    public override string ToString() => "BSPs";

                    protected override HashSet<SharedPackageID> GetInstalledPackageIDs()
                    {
                        return AppHost.FrameworkCatalog.FindAllLoadedBSPs().Select(TeamSettingsEngine.GetPackageIDFull).ToHashSet();
                    }
                }

                /// <summary>
                /// Debug packages are shared by ID alone, ignoring version.
                /// </summary>
                public class EDPController : ItemControllerBase<DownloadablePackageCatalog.EDPSummary>
                {
                    public EDPController(Controller controller) : base(controller, true)
                    {
                    }

                    public override string ToString() => "Debug Packages";
                    protected override HashSet<SharedPackageID> GetInstalledPackageIDs()
                    {
                        return AppHost.FrameworkCatalog.EnumerateDebugPackages().Select(TeamSettingsEngine.GetPackageIDFull).ToHashSet();
                    }
                }

                /// <summary>
                /// Embedded frameworks are shared by ID alone, ignoring version.
                /// </summary>
                public class EFPController : ItemControllerBase<DownloadablePackageCatalog.EFPSummary>
                {
                    public EFPController(Controller controller) : base(controller, true)
                    {
                    }

                    public override string ToString() => "Embedded Frameworks";
                    protected override HashSet<SharedPackageID> GetInstalledPackageIDs()
                    {
                        return AppHost.FrameworkCatalog.EnumerateEmbeddedFrameworks(null).Select(TeamSettingsEngine.GetPackageIDFull).ToHashSet();
                    }
                }

                /// <summary>
                /// Test frameworks are shared by ID alone, ignoring version.
                /// </summary>
                public class TESTFWController : ItemControllerBase<DownloadablePackageCatalog.TFPSummary>
                {
                    public TESTFWController(Controller controller) : base(controller, true)
                    {
                    }

                    public override string ToString() => "Test Frameworks";
                    protected override HashSet<SharedPackageID> GetInstalledPackageIDs()
                    {
                        return AppHost.InstalledTestFrameworks().Select(TeamSettingsEngine.GetPackageIDFull).ToHashSet();
                    }
                }
            }

            /// <summary>
            /// Lists every quick debug preset from the preset manager, filtered by name; shared
            /// copies are keyed by name.
            /// </summary>
            public class QuickDebugController : ItemControllerWithFilter<QuickDebugPreset>
            {
                public QuickDebugController(Controller controller) : base(controller)
                {
                }

                protected override IEnumerable<QuickDebugPreset> RawItems => QuickDebugPreset.Manager.LoadAll();

                protected override bool FilterItem(string text, QuickDebugPreset item)
                {
                    return item.Name.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) != -1;
                }

                protected override object WrapItem(QuickDebugPreset item) => new Item(_Controller, item);

                public class Item
                {
                    Controller _Controller;
                    QuickDebugPreset _Preset;

                    public Item(Controller controller, QuickDebugPreset preset)
                    {
                        _Controller = controller;
                        _Preset = preset;
                    }

                    public override string ToString() => _Preset.Name;

                    /// <summary>
                    /// Embedded presets show their MCU ID. Program presets show the command, plus "
                    /// on host" when the remote host is valid. A null command gives an empty
                    /// string, and any other settings type gives "Unknown".
                    /// </summary>
                    public string Info
                    {
                        get
                        {
                            if (_Preset.Settings is EmbeddedQuickDebugSettings embedded)
                                return "Embedded (" + embedded.MCUID + ")";
                            if (_Preset.Settings is ProgramQuickDebugSettings program)
                            {
                                if (RemoteHostSettings.IsValid(program.RemoteHost))
                                    return program.DebuggedProgram.Command + " on " + program.RemoteHost.HostName;
                                else
                                    return program.DebuggedProgram.Command ?? "";
                            }
                            return "Unknown";
                        }
                    }

                    public bool IsShared
                    {
                        get
                        {
                            return _Preset.IsShared;
                        }

                        set
                        {
                            try
                            {
                                // All shared presets with this name are removed first and the
                                // preset is added back only when sharing, so at most one copy per
                                // name remains. The local flag is set before the add so the shared
                                // copy carries it; the session is saved before the preset itself.
                                if (value == _Preset.IsShared)
                                    return;

                                var editor = _Controller.BeginEditing();
                                _Preset.IsShared = value;
                                editor.Settings.SharedQuickDebugPresets.RemoveAll(p => p.Name == _Preset.Name);
                                if (value)
                                    editor.Settings.SharedQuickDebugPresets.Add(_Preset);
                                editor.Save();
                                _Preset.Save();
                            }
                            catch (Exception ex)
                            {
                                Dialogs2.ShowException(ex);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Shares the two local template directories. A non-null directory in the shared global
            /// settings means it is shared. _Settings starts as the engine's loaded object and is
            /// switched to the session's settings on each edit, so the getters follow the session
            /// afterwards.
            /// </summary>
            public class SharedSettingsController
            {
                Controller _Controller;
                VisualGDBTeamSettings _Settings;

                public SharedSettingsController(Controller controller)
                {
                    _Controller = controller;
                    _Settings = _Controller._Engine.TheSettingsObject;
                }

                public bool ShareCustomProjectTemplateDir
                {
                    // With no settings object this reports false.
                    get => _Settings?.SharedGlobalSettings.ProjectTemplateDirectory != null;
                    set
                    {
                        if (value == ShareCustomProjectTemplateDir)
                            return;

                        var editor = _Controller.BeginEditing();
                        _Settings = editor.Settings;
                        // Sharing copies the current local directory, using "" when it is null so
                        // the shared value is still non-null and counts as shared.
                        if (value)
                            editor.Settings.SharedGlobalSettings.ProjectTemplateDirectory = CustomProjectTemplateDir ?? "";
                        else
                            editor.Settings.SharedGlobalSettings.ProjectTemplateDirectory = null;
                        editor.Save();
                    }
                }

                public bool ShareCustomActionTemplateDir
                {
                    // With no settings object this reports false.
                    get => _Settings?.SharedGlobalSettings.CustomActionTemplateDirectory != null;
                    set
                    {
                        if (value == ShareCustomActionTemplateDir)
                            return;

                        var editor = _Controller.BeginEditing();
                        _Settings = editor.Settings;
                        // Same as for project templates: "" stands in for a null local directory
                        // so the entry still counts as shared.
                        if (value)
                            editor.Settings.SharedGlobalSettings.CustomActionTemplateDirectory = CustomActionTemplateDir ?? "";
                        else
                            editor.Settings.SharedGlobalSettings.CustomActionTemplateDirectory = null;
                        editor.Save();
                    }
                }

                public string CustomProjectTemplateDir
                {
                    // The local setting is saved first. If the directory is shared, the shared
                    // copy is set to the same value, so setting null while shared also clears the
                    // shared entry and turns sharing off.
                    get => AppHost.ActionRunner.Settings.Common.Directories.ProjectTemplateDirectory;
                    set
                    {
                        if (value == CustomProjectTemplateDir)
                            return;

                        AppHost.ActionRunner.Settings.Common.Directories.ProjectTemplateDirectory = value;
                        AppHost.ActionRunner.Settings.Save();

                        if (ShareCustomProjectTemplateDir)
                        {
                            var editor = _Controller.BeginEditing();
                            _Settings = editor.Settings;
                            editor.Settings.SharedGlobalSettings.ProjectTemplateDirectory = value;
                            editor.Save();
                        }
                    }
                }

                public string CustomActionTemplateDir
                {
                    // The local setting is saved first. If the directory is shared, the shared
                    // copy follows it, so setting null while shared turns sharing off.
                    get => AppHost.ActionRunner.Settings.Common.Directories.CustomActionTemplateDirectory;
                    set
                    {
                        if (value == CustomActionTemplateDir)
                            return;

                        AppHost.ActionRunner.Settings.Common.Directories.CustomActionTemplateDirectory = value;
                        AppHost.ActionRunner.Settings.Save();

                        if (ShareCustomActionTemplateDir)
                        {
                            var editor = _Controller.BeginEditing();
                            _Settings = editor.Settings;
                            editor.Settings.SharedGlobalSettings.CustomActionTemplateDirectory = value;
                            editor.Save();
                        }
                    }
                }
            }

        }
    }
}
