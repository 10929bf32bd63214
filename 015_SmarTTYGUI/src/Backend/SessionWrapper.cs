/*
 * Holds one SSH connection for the GUI. It owns the tab list, the transfer machinery and the
 * reconnect state. Tabs holds real pages, which are terminals and editors, followed by pseudo
 * tabs. Selecting a pseudo tab runs a shortcut action unless _TabUpdateInProgress shows that the
 * change came from code. Adding or removing tabs keeps a most-recently-used list, which Ctrl+Tab
 * cycles through. When the connection drops, a SessionFixer is created on the UI thread and marks
 * the session inactive, which hides the shortcut tabs. A successful reconnect goes through
 * AttachNewSession. That replaces the session, TransferManager and CommandAnalyzer, tells each tab
 * about the new session, and makes the session active again.
 */
using ManagedLibSSH2.Connections;
using static SmarTTY.GUI.ConnectionSelectionWindow;
using ManagedLibSSH2;
using ManagedLibSSH2.Terminal;
using ManagedLibSSH2.Terminal.Editors;
using VisualGDBExtensibility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualTTY;
using System.Windows.Forms;
using ManagedLibSSH2.Settings;

namespace SmarTTY.GUI.Backend
{
    public class SessionWrapper : System.ComponentModel.INotifyPropertyChanged, System.IDisposable, ICloseableElement, ICommandAnalyzerHost, ISSHCommandRunner
    {
        readonly MainWindowController _Controller;

        public SSHConnectionSettings Settings;

        public string Title => Settings?.HostName;

        public string TitleWithStatus
        {
            get
            {
                string s = Title;

                if(IsInactive)
                    s += " [inactive]";
                return s;
            }
        }

        public IconType Icon => Session != null ? IconType.Terminal : IconType.Add;

        public SCPController SCPController { get; }

        public SSHSession Session { get; private set; }
        public TransferManager TransferManager { get; private set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public bool HideHeaders => _Controller.HideTabHeaders;

        public void RaiseHideHeadersChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HideHeaders"));
        }

        public ObservableCollection<ITabContext> Tabs { get; } = new ObservableCollection<ITabContext>();

        /// <summary>
        /// Most recent first; holds only real pages and is filled by Tabs_CollectionChanged.
        /// </summary>
        List<ITabContext> _PagesInLastUsedOrder = new List<ITabContext>();

        /// <summary>
        /// Guards creation and replacement of _Analyzer, which ProvideAnalyzer and AttachNewSession
        /// both perform.
        /// </summary>
        private object _Sync = new object();
        int _ActiveTabIndex;
        /// <summary>
        /// Counter rather than flag; while it is nonzero, selecting a pseudo tab does not run its
        /// ActivationHandler.
        /// </summary>
        int _TabUpdateInProgress;
        PseudoTabContext[] _NewTabShortcuts;
        bool _IsInactive;
        public string LastUsedOpenDir, CurrentDirDuringLastOpen, LastDownloadDir;
        string _CachedHomeDir;
        SessionFixer _Fixer;
        bool _ShowNewSessionTab;

        public int ActiveTabIndex
        {
            set
            {
                // The previous tab is captured before the index changes, so the handler can
                // receive the tab the user came from. A shortcut such as opening a file uses that
                // tab.
                ITabContext oldTab = null;
                if (_ActiveTabIndex >= 0 && _ActiveTabIndex < Tabs.Count)
                    oldTab = Tabs[_ActiveTabIndex];
                
                _ActiveTabIndex = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActiveTabIndex"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActiveTab"));

                // This is how clicking a shortcut tab triggers its action. The controller is
                // notified in every case.
                if(_TabUpdateInProgress == 0)
                    (ActiveTab as PseudoTabContext)?.ActivationHandler?.Invoke(oldTab);
                this._Controller.OnActiveTabChanged(this, ActiveTab);
            }
            get
            {
                return _ActiveTabIndex;
            }
        }
        public ITabContext ActiveTab
        {
            get
            {
                // Returns null for an index outside the list, such as -1.
                if (_ActiveTabIndex < 0 || _ActiveTabIndex >= Tabs.Count)
                    return null;
                return Tabs[_ActiveTabIndex];
            }
        }

        public SessionWrapper(MainWindowController controllerImpl, SSHSession session, SSHConnectionSettings connectionSettings)
        {
            // Created first so that transfers can be added as soon as a session is attached.
            SCPController = new SCPController(this);

            _Controller = controllerImpl;
            // Tabs are still empty here, so no tab is notified. IsInactive is set to false, which
            // equals its default, so it returns early before _NewTabShortcuts exists.
            if(session != null)
                AttachNewSession(session);

            Settings = connectionSettings;

            // Subscribed before the shortcuts are added; the handler skips pseudo tabs, so they
            // never enter the most-recently-used list.
            Tabs.CollectionChanged += Tabs_CollectionChanged;

            _NewTabShortcuts = new PseudoTabContext[]
            {
                new PseudoTabContext(){ Icon = IconType.Add, ActivationHandler = t => CreateNewTerminalPage(), ToolTip = "Open another terminal tab within session" },
                new PseudoTabContext(){ Icon = IconType.AddVirtual, ActivationHandler = t => CreateNewTerminalPage(virtualMode:true) , ToolTip = "Open another Smart Terminal tab"},
                new PseudoTabContext(){ Icon = IconType.Open, ActivationHandler = t => _Controller.MenuCommandHandlers.OpenFile(t), ToolTip = "Edit a file on the remote machine"},
            };

            // The shortcuts go after all real pages; FirstPseudoPage relies on this when inserting
            // new pages.
            foreach (var v in _NewTabShortcuts)
                Tabs.Add(v);
        }

        /// <summary>
        /// Swaps in a new connection. It disposes the old session and TransferManager and builds a
        /// new TransferManager. It hooks disconnect handling, points each tab at the new session,
        /// and rebuilds the analyzer only if one already existed.
        /// </summary>
        void AttachNewSession(SSHSession session)
        {
            if (session == Session)
                return;

            Session?.Dispose();

            Session = session;
            TransferManager?.Dispose();
            TransferManager = new TransferManager() { Session = session, AskWarning = MessageBoxes.AskWarn };

            session.ProvideForwardedX11Channel = _Controller.CreateX11Connection;
            // The handler runs through BeginInvoke because the Fixer's constructor changes Tabs
            // and raises UI notifications.
            session.Disconnected += (s, e) =>
            {
                _Controller.BeginInvoke((Action)(() =>
                {
                    Fixer = new SessionFixer(this);
                }));
            };

            foreach (var v in Tabs)
                v.OnSessionReconnected(session);

            if(_Analyzer != null)
                lock(_Sync)
                {
                    _Analyzer.Dispose();
                    _Analyzer = new CommandAnalyzer(this, session);
                }

            this.IsInactive = false;
        }

        /// <summary>
        /// Going inactive removes the shortcut tabs; going active adds them back at the end. Every
        /// tab is then notified of the new state.
        /// </summary>
        public bool IsInactive
        {
            get => _IsInactive;
            set
            { 
                if (_IsInactive == value)
                    return;

                _IsInactive = value;
                
                if(!value)
                    foreach(var v in _NewTabShortcuts)
                        Tabs.Add(v);
                else
                    foreach (var v in _NewTabShortcuts)
                        Tabs.Remove(v);
                
                foreach (var v in Tabs)
                    v.OnSessionInactiveChanged(value);
                
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsInactive"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TitleWithStatus"));

            }
        }

        /// <summary>
        /// Sends channel output into the terminal control. One decoder instance is kept for all
        /// data chunks of this channel.
        /// </summary>
        public void AttachChannelToControl(TerminalEmulatorControl ctl, SSHChannel chn, bool isAutoLaunchedCommand)
        {
            TerminalTextDecoder reader = new TerminalTextDecoder();

            chn.SetDataHandler(
               (sender,data,offset,count,isStdErr)=>
                {
                    AppendText(ctl, reader.Decode(data, offset, count), data, offset, count);
                }
            );

            // Both exit handlers switch to the UI thread before touching tabs. An auto-launched
            // command asks before closing its tab. A normal shell closes its tab with autoInvoked
            // set, which only takes effect if the AutoCloseTabs setting is on.
            if (isAutoLaunchedCommand)
            {
                chn.SetExitHandler((o) =>
                {
                    _Controller.BeginInvoke((Action)(() =>
                    {
                        if (MessageBoxes.Ask("The command has exited. Close tab?"))
                            CloseTabPageForControl(ctl, false);
                    }));
                });
            }
            else
            {
                chn.SetExitHandler((o) =>
                {
                    _Controller.BeginInvoke((Action)(() =>
                    {
                        CloseTabPageForControl(ctl, true); //channel exited; probably remote session has been closed
                    }));
                });
            }

            chn.SetActive(true);
            // Tells the remote side the control's current column and line count so that remote
            // output wraps to match.
            chn.SendWindowChange(ctl.TerminalModel.GetScreenSize().columns, ctl.TerminalModel.GetScreenSize().lines, 0, 0);
        }

        public EditorTabContext TryActivateEditorForFile(string fn)
        {
            // The path is normalized before comparing it with each editor tab's FilePath. The
            // first match becomes active; with no match, the result is null.
            fn = UnixPath.NormalizePath(fn);
            for (int i = 0; i < Tabs.Count; i++)
                if (Tabs[i] is EditorTabContext tab && tab.FilePath == fn)
                {
                    ActiveTabIndex = i;
                    return tab;
                }

            return null;
        }

        void AppendText(TerminalEmulatorControl ctl, string text, byte[] data, int offset, int length)
        {
            // Exceptions from the control are discarded so that they do not escape into the
            // channel's data callback.
            try
            {
                ctl.AppendText(text);
                ctl.ProcessData(data, offset, length);
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Acts only on the exact string "~". It runs pwd in a new command channel and uses the
        /// first line of output as the home directory. If there is no output or any exception
        /// occurs, dir stays "~".
        /// </summary>
        public void ExpandHomeDirIfNeeded(ref string dir)
        {
            if (dir == "~")
                try
                {
                    using (SSHChannel r = Session.ExecuteCommand("pwd", null, CommandFlags.None))
                    using(var sr = new System.IO.StreamReader(r.OutputStream))
                        dir = sr.ReadLine() ?? dir;
                }catch (Exception)
                {

                }
        }

        public void DoUploadFile(string file, string remoteDir)
        {
            // Remembered as the fallback starting directory for the remote open-file dialog.
            LastDownloadDir = remoteDir;

            string fileName = System.IO.Path.GetFileName(file);
            // For example, remoteDir "/home/u/" and file "C:\\x\\a.txt" give "/home/u/a.txt".
            string remoteName = remoteDir.TrimEnd(new char[] { '/' }) + @"/" + fileName;

            var transfer = TransferManager.queueUploadFile(file, remoteName, null, true);
            // If the manager queues nothing, no row is added to the transfer panel.
            if (transfer == null)
                return;

            SCPController.AddTransfer(transfer);
        }

        public SSHAsyncCommand ExecuteAsyncCommand(string command, string args)
        {
            // The command and its arguments are joined with one space; a null channel gives a null
            // result.
            SSHChannel cm = Session.ExecuteCommand(command + " " +  args, null, CommandFlags.None);
            if (cm != null)
                return new ExistingSSHAsyncCommand(cm);
            else
                return null;
        }

        public void CloseTabPageForControl(TerminalEmulatorControl ctl, bool autoInvoked = false)
        {
            if (autoInvoked && !_Controller.Settings.AutoCloseTabs)
                return;

            CloseFirstMatchingPage(t => t is NormalTabContext normal && normal.Terminal == ctl, true);
        }

        /// <summary>
        /// Uploads go to the active terminal's current directory when it can be found, and
        /// otherwise to the expanded default upload directory.
        /// </summary>
        public void UploadFiles(string[] files)
        {
            string remoteDir = _Controller.Settings.DefaultUploadDirectory;
            ExpandHomeDirIfNeeded(ref remoteDir);

            _Controller.Settings.DefaultUploadDirectory = remoteDir; //Expand it permanently, so that no future uploads would need to do that again
            string curDir = TryExtractCurrentDir();

            if(curDir == null)
                curDir = _Controller.Settings.DefaultUploadDirectory; //Do not send a ~ directory to the file uploader start dir

            foreach (string f in files)
                DoUploadFile(f, curDir);
        }

        public string TryExtractCurrentDir(ITabContext activeTab = null)
        {
            // Only normal terminal tabs can report a directory. The cached home directory is
            // passed by ref so it can be filled once and reused.
            TerminalEmulatorControl ctl = ((activeTab ?? ActiveTab) as NormalTabContext)?.Terminal;
            if (ctl == null)
                return null;
            return TerminalDirectoryHelper.TryExtractCurrentDir(ctl, Session, ref _CachedHomeDir);
        }

        public SessionFixer Fixer
        {
            get => _Fixer;
            set
            {
                // Replacing or clearing the Fixer disposes the old one, together with its
                // reconnection controller.
                _Fixer?.Dispose();

                _Fixer = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Fixer"));
            }
        }

        private void Tabs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are handled; other change kinds leave the list as it is. A new
            // page goes to the front, as the most recently used.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var v in e.NewItems.OfType<ITabContext>().Where(i => !(i is PseudoTabContext)))
                        _PagesInLastUsedOrder.Insert(0, v);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var v in e.OldItems.OfType<ITabContext>())
                        _PagesInLastUsedOrder.Remove(v);
                    break;
            }
        }

        internal RemoteFileDialog CreateRemoteOpenFileDialog()
        {
            // Starts in the active terminal's directory if it can be found, and otherwise in the
            // last transfer directory, which may be null.
            string curDir = TryExtractCurrentDir() ?? LastDownloadDir;
            var win = new RemoteFileDialog();

            win.SetInitialDirectory(curDir);
            win.SetCommandExecutor(new AsyncCommandFactory(ExecuteAsyncCommand));

            return win;
        }

        /// <summary>
        /// FirstOrDefault returns 0 when there is no pseudo tab, so new pages then go at index 0.
        /// </summary>
        int FirstPseudoPage => Enumerable.Range(0, Tabs.Count).FirstOrDefault(i => Tabs[i] is PseudoTabContext);

        public bool ShowNewSessionTab
        {
            get => _ShowNewSessionTab;
            set
            {
                if (_ShowNewSessionTab == value)
                    return;

                _ShowNewSessionTab = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("ShowNewSessionTab"));
                // The new-session shortcut is appended after the other pseudo tabs. Removing it
                // never closes the session.
                if(value)
                {
                    Tabs.Add(new PseudoTabContext()
                    {
                        IsNewSessionShortcut = true,
                        Icon = IconType.New, 
                        ToolTip = "Connect to another target"
                    });
                }
                else
                {
                    CloseFirstMatchingPage(p => p is PseudoTabContext t && t.IsNewSessionShortcut, false);
                }
            }
        }

        /// <summary>
        /// Returns the user name and host name as one string.
        /// </summary>
        public string TitleWithUserName => Settings?.UserName + "@" + Settings?.HostName;

        public VirtualTerminalSettings VTSettings => _Controller.Settings.VirtualTerminal;

        /// <summary>
        /// True only when the configured user name is exactly "root".
        /// </summary>
        public bool IsRoot => Settings.UserName == "root";

        /// <summary>
        /// The reconnect prompt shown after a disconnect. Creating one marks the session inactive.
        /// </summary>
        public class SessionFixer : IDisposable, INotifyPropertyChanged
        {
            SessionWrapper _Session;

            public SessionFixer(SessionWrapper sessionWrapper)
            {
                _Session = sessionWrapper;

                sessionWrapper.IsInactive = true;
            }

            public string HostName => _Session.Title;

            public void Close()
            {
                _Session._Controller.CloseSession(_Session);
            }

            /// <summary>
            /// Clears the Fixer, which disposes this object; the session stays inactive.
            /// </summary>
            public void Ignore()
            {
                _Session.Fixer = null;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            ConnectionSelectionWindow.ControllerImpl _ReconnectionController;
            public ControllerImpl Reconnector => _ReconnectionController;

            /// <summary>
            /// The reconnection controller is created once and reused. Each call starts a new
            /// connection with the same settings, and raising Reconnector lets the UI show that
            /// attempt.
            /// </summary>
            public void Reconnect()
            {
                if(_ReconnectionController == null)
                {
                    _ReconnectionController = new ConnectionSelectionWindow.ControllerImpl(_Session._Controller.GUIService, false, null, new CommonGUIPreferences()
                    {
                        ProbeConnections = false
                    }, true);
                    _ReconnectionController.SessionCreated += ReconnectionController_SessionCreated;
                }

                _ReconnectionController.BeginSSHConnection(_Session.Settings);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Reconnector"));
            }

            private void ReconnectionController_SessionCreated()
            {
                if (_ReconnectionController?.CreatedSession != null)
                {
                    // Attaching happens before Fixer is cleared, because clearing it disposes the
                    // controller that holds CreatedSession.
                    _Session._Controller.BeginInvoke((Action)(() =>
                    {
                        _Session.AttachNewSession(_ReconnectionController.CreatedSession);
                        _Session.Fixer = null;
                    }));
                }
            }

            public void Dispose()
            {
                _ReconnectionController?.Dispose();
            }
        }

        /// <summary>
        /// Inserts the new terminal just before the first pseudo tab and selects it. For tabs [T1,
        /// Add, AddVirtual, Open], the new page goes to index 1. Failures are shown in a message
        /// box; the finally block keeps the counter balanced.
        /// </summary>
        public void CreateNewTerminalPage(bool virtualMode = false, InitialCommand command = default, string initialDirForVirtualMode = null)
        {
            try
            {
                _TabUpdateInProgress++;
                TerminalEmulatorControl term = _Controller.CreateNewTerminal(this, command, virtualMode, initialDirForVirtualMode);

                var tab = new NormalTabContext(this, term);
                int pos = FirstPseudoPage;

                Tabs.Insert(pos, tab);
                ActiveTabIndex = pos;
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
            finally
            {
                _TabUpdateInProgress--;
            }
        }

        /// <summary>
        /// Same placement as a terminal page, but failures propagate to the caller.
        /// </summary>
        public EditorTabContext AddNewFileEditorOrThrow(Editor editor, string filePath)
        {
            try
            {
                _TabUpdateInProgress++;
                var ctx = new EditorTabContext(this, editor, filePath);
                int pos = FirstPseudoPage;

                Tabs.Insert(pos, ctx);
                ActiveTabIndex = pos;

                return ctx;
            }
            finally
            {
                _TabUpdateInProgress--;
            }
        }

        public void DoDownloadFile(string file, string localDir, bool openWhenDone)
        {
            // Records the remote file's directory for the next remote open-file dialog.
            LastDownloadDir = UnixPath.GetDirectoryName(file);

            string fileName = System.IO.Path.GetFileName(file);
            string localName = System.IO.Path.Combine(localDir, fileName);

            // If the local file exists and the user declines to overwrite it, nothing is queued.
            if (System.IO.File.Exists(localName) && !MessageBoxes.AskWarn(localName + " already exists. Overwrite it?"))
                return;

            var transfer = TransferManager.queueDownloadFile(file, localName, null, openWhenDone);
            if (transfer == null)
                return;

            SCPController.AddTransfer(transfer);
        }

        /// <summary>
        /// Removes only the first page that matches. If that page is active, selection first moves
        /// back one place; for example, closing active index 2 selects 1, and index 0 stays 0. The
        /// page is disposed only after it leaves Tabs.
        /// </summary>
        public void CloseFirstMatchingPage(Predicate<ITabContext> pred, bool closeSessionIfEmpty)
        {
            for(int i = 0; i < Tabs.Count; i++)
            {
                var v = Tabs[i];
                if(pred(v))
                {
                    if (ActiveTabIndex == i)
                        ActiveTabIndex = Math.Max(0, ActiveTabIndex - 1);

                    try
                    {
                        _TabUpdateInProgress++;
                        Tabs.RemoveAt(i);
                    }
                    finally
                    {
                        _TabUpdateInProgress--;
                    }
                    v.Dispose();

                    break;
                }
            }

            // The session closes once no real page is left, if closeSessionIfEmpty is set.
            if (closeSessionIfEmpty && !Tabs.Any(t => !(t is PseudoTabContext)))
                _Controller.CloseSession(this);
        }

        public void Dispose()
        {
            this.Session?.Dispose();
            this.TransferManager?.Dispose();
        }

        /// <summary>
        /// Moves through the most-recently-used list with wrap-around. Index 0 is the current page,
        /// so the first Ctrl+Tab goes to the page used before it. With 3 pages, index 2 moves
        /// forward to 0, and Shift at 0 moves back to 2.
        /// </summary>
        internal void OnCtrlTabPressed(bool bShift)
        {
            if (_PagesInLastUsedOrder.Count == 0)
                return;

            if (!bShift)
            {
                m_CtrlTabScrollIndex++;

                if (m_CtrlTabScrollIndex >= _PagesInLastUsedOrder.Count)
                    m_CtrlTabScrollIndex = 0;
            }
            else
            {
                m_CtrlTabScrollIndex--;

                if (m_CtrlTabScrollIndex < 0)
                    m_CtrlTabScrollIndex = _PagesInLastUsedOrder.Count - 1;
            }
            this.m_bCtrlTabActive = true;
            int index = this.Tabs.IndexOf(this._PagesInLastUsedOrder[this.m_CtrlTabScrollIndex]);
            if (index != -1)
                this.ActiveTabIndex = index;
        }

        /// <summary>
        /// When Ctrl is released, the page reached is moved to the front of the list and the cycle
        /// resets.
        /// </summary>
        internal void OnCtrlReleased()
        {
            if (!this.m_bCtrlTabActive)
                return;

            if (this._PagesInLastUsedOrder.Count > 0
                && m_CtrlTabScrollIndex >= 0
                && this.m_CtrlTabScrollIndex < this._PagesInLastUsedOrder.Count)
            {
                ITabContext selectedTab = this._PagesInLastUsedOrder[this.m_CtrlTabScrollIndex];
                this._PagesInLastUsedOrder.RemoveAt(m_CtrlTabScrollIndex);
                this._PagesInLastUsedOrder.Insert(0, selectedTab);
            }
            this.m_CtrlTabScrollIndex = 0;
            this.m_bCtrlTabActive = false;
        }

        public void Close()
        {
            _Controller.CloseSession(this);
            _Analyzer?.Dispose();
        }

        private bool m_bCtrlTabActive;
        private int m_CtrlTabScrollIndex = 0;

        private CommandAnalyzer _Analyzer;


        /// <summary>
        /// Creates the analyzer on first use. Later calls return the same instance until
        /// AttachNewSession replaces it.
        /// </summary>
        public CommandAnalyzer ProvideAnalyzer()
        {
            lock (_Sync)
            {
                if(_Analyzer == null)
                    _Analyzer = new CommandAnalyzer(this, Session);
            }
            return _Analyzer;
        }


        public string[] RunCommand(string command)
        {
            // Returns null when the session gives no output.
            return this.Session.RunCommandAndGetOutput(command, true, null)?.ToArray();
        }

        public EnvironmentVariables SetenvSyntax => Session.SetenvSyntax;
    }

}
