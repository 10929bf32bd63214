/*
 * Manages one package tool window and the optional menu command that opens it, fetching the window
 * from the package lazily and caching it. ShowToolWindow shows the frame according to an
 * activation mode and hooks the control's activation-reason event once so the control can ask to
 * be shown again. It runs caller callbacks later on the UI thread, or parks them on the window
 * when showing waits for focus. Disable, Enable and Deactivate set the command's enabled flag
 * through calls posted to the UI thread. TryClose hands close decisions to subscribers of
 * CloseRequested.
 */
using System;
using System.Text;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using System.Threading;
using System.ComponentModel.Design;
using VisualGDB.Add_In;
using VisualGDB.VSPackage;

internal class ToolWindowHost<_ControlClass, _WindowClass, _ActivationReasonEnum> : ISessionListener
        where _ControlClass : class, IVisualGDBToolWindowUserControl where _WindowClass : ControlToolWindowBase<_ControlClass>
{
    public delegate bool CloseRequestHandler(SessionContext sessionContext, global::ActivationContext activationContext, DebugSession session);

    readonly VisualGDBPackageCommon Package;
    /// <summary>
    /// Null when the host was built without an activation command, in which case enabled-state
    /// updates do nothing.
    /// </summary>
    ThreadStartCommand _ToolWindowButtonCommand;
    ThreadMarshaller _UIThreadLock;
    /// <summary>
    /// Cached window, filled on the first successful fetch and never cleared here.
    /// </summary>
    _WindowClass _toolWindow;
    /// <summary>
    /// Starts as Unset, becomes Shown after a show and Disabled after Disable.
    /// </summary>
    ToolWindowState _ToolWindowState;
    /// <summary>
    /// Makes the ActivateRequested hook happen once per host, however many times the window is
    /// shown.
    /// </summary>
    bool EventsHooked = false;

    public event CloseRequestHandler CloseRequested;

    public ToolWindowHost(ThreadMarshaller UIThreadLock, VisualGDBPackageCommon PackageRef, CommandGroup? activateCommand, bool bUseProjectCommand = false)
        : this(UIThreadLock, PackageRef)
    {
        if (activateCommand != null)
        {
            _ToolWindowButtonCommand = new ThreadStartCommand(OnShowCallback, PackageRef, activateCommand.Value, bUseProjectCommand);
            // The command starts disabled and is enabled when the window is shown or Enable is
            // called.
            _ToolWindowButtonCommand.Enabled = false;
            PackageRef.CommandManager.AddCommand(_ToolWindowButtonCommand);
        }
    }

    public ToolWindowHost(ThreadMarshaller UIThreadLock, VisualGDBPackageCommon PackageRef)
    {
        Package = PackageRef;
        _UIThreadLock = UIThreadLock;
        // Registers the activation-reason enum with the marshaller, which ShowForReason later uses
        // to convert a reason into an activation mode.
        _UIThreadLock.RegisterTypedEnum(typeof(_ActivationReasonEnum));
    }

    public void ApplyFlags(int flags)
    {
        // Requires _toolWindow to have been fetched already, e.g. by an earlier show.
        _toolWindow.DelayReactivation(flags);
    }

    /// <summary>
    /// Menu command that runs a callback. Its command ID comes from the CommandGroup GUID and the
    /// button value, and bProject picks one of two fixed GUID strings for the base class.
    /// </summary>
    class ThreadStartCommand : ToolWindowButtonCommand
    {
        ThreadStart _Callback;
        public ThreadStartCommand(ThreadStart callback, VisualGDBPackageCommon package, CommandGroup button, bool bProject) 
            : base(package, new CommandID(typeof(CommandGroup).GUID, (int) button), bProject ? "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}" : "{ADFC4E61-0397-11D1-9F4E-00A0C911004F}") 
        {
            _Callback = callback;
        }

        public override void Execute()
        {
            if (_Callback != null)
                _Callback();
        }
    }

    public _ControlClass ShowForReason(_ActivationReasonEnum reason, Action<_ControlClass> AfterActivateCallback = null)
    {
        // Maps the reason to an activation mode through the marshaller and shows the window in
        // that mode.
        return ShowToolWindow(AfterActivateCallback, _UIThreadLock.Convert(reason));
    }

    /// <summary>
    /// Returns the control, or null when the window cannot be fetched or has no control. It also
    /// returns null when the control is disabled, which disables the whole host.
    /// </summary>
    public _ControlClass ShowToolWindow(Action<_ControlClass> AfterActivateCallback = null, ToolWindowActivationMode visibility = ToolWindowActivationMode.SetActiveIfVisible)
    {
        if (_toolWindow == null)
            _toolWindow = _ToolWindow(true, false);

        if (_toolWindow == null)
            return null;
        
        // Atomically takes and clears any callback parked by an earlier ActivateWhileFocused show,
        // so it runs at most once.
        Action<_ControlClass> AfterInitCallback = Interlocked.Exchange(ref _toolWindow.PendingInitialization, null);
        IVsWindowFrame frame = (IVsWindowFrame)_toolWindow.Frame;

        // ActivateNoFocus shows without activating, and only if the control is not yet visible.
        // ActivateWithFocus always shows and activates. Other modes act only on a hidden window.
        if(visibility == ToolWindowActivationMode.ActivateNoFocus)
        {
            if(!_toolWindow.IsControlVisible)
                frame.ShowNoActivate();
        }
        else if(visibility == ToolWindowActivationMode.ActivateWithFocus)
            frame.Show();
        else  if (_toolWindow.IsHidden)
        {
            if (visibility == ToolWindowActivationMode.ActivateWhileFocused)
                _toolWindow.PendingInitialization = AfterInitCallback + AfterActivateCallback;
            else
                frame.ShowNoActivate();
        }

        _ControlClass ctrl = _toolWindow.GetControl(true);

        if (ctrl == null)
            return null;

        // Hooked on the control itself, or on the control it hosts when it is a pane; each request
        // re-enters ShowForReason.
        if(!EventsHooked)
        {
            EventsHooked = true;
            if(ctrl is ISupportsActivationReasons<_ActivationReasonEnum> aw)
                aw.ActivateRequested += (_ActivationReasonEnum reason) => { ShowForReason(reason, null); };
            else if(ctrl is IPaneHandle pane)
            {
                ISupportsActivationReasons<_ActivationReasonEnum> ctrl2 = pane.GetHostedControl() as ISupportsActivationReasons<_ActivationReasonEnum>;
                if(ctrl2 != null)
                    ctrl2.ActivateRequested += (_ActivationReasonEnum reason) => { ShowForReason(reason, null); };
            }
        }
        
        _ToolWindowState = ToolWindowState.Shown;

        // A disabled control turns the whole host off and hides the window.
        if(!ctrl.IsEnabled)
        {
            Disable();
            return null;
        }

        // Null means showing was not deferred above, so activation runs now and callbacks are
        // posted to the UI thread, init callback first. Exceptions in them are logged rather than
        // thrown.
        if(_toolWindow.PendingInitialization == null)
        {
            ctrl.OnToolWindowActivating();
            if (AfterActivateCallback != null || AfterInitCallback != null)
                _UIThreadLock.Post(state =>
                    {
                        try
                        {
                            if (AfterInitCallback != null) AfterInitCallback(ctrl);
                            if (AfterActivateCallback != null) AfterActivateCallback(ctrl);
                        }
                        catch (Exception ex)
                        {
                            Diagnostics2.Log.Error(ex, "failed to run control initializer");
                        }
                    }, null);
        }

        // Posted rather than run here, so the command's Enabled flag is set on the UI thread.
        _UIThreadLock.BeginInvokeOnUIThread(OnToolWindowEnabledStateChanged, true);
        return ctrl;
    }

    public _ControlClass ShowAndActivate(Action<_ControlClass> callback, bool bActivate)
    {
        return ShowToolWindow(callback, bActivate ? ToolWindowActivationMode.ActivateWithFocus : ToolWindowActivationMode.SetActiveIfVisible);
    }

    /// <summary>
    /// Does nothing if no window has been fetched yet or it has no control, and exceptions from the
    /// callback are swallowed.
    /// </summary>
    public void InvokeOnWindow(Action<_ControlClass> callback)
    {
        _WindowClass wnd = _toolWindow;
        if (wnd == null)
            return;

        _ControlClass ctrl = wnd.GetControl(true);
        if (ctrl == null)
            return;

        try
        {
            callback(ctrl);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike InvokeOnWindow, this passes false to GetControl and runs the callback through
    /// ExtensionHost.SyncInvoke. The 0 only supplies the delegate's return value.
    /// </summary>
    public void RunOnUiThread(Action<_ControlClass> callback)
    {
        _WindowClass wnd = _toolWindow;
        if (wnd == null)
            return;

        _ControlClass ctrl = wnd.GetControl(false);
        if (ctrl == null)
            return;
        
        ExtensionHost.SyncInvoke(() =>
               {
                   callback(ctrl);
                   return 0;
               });
    }
    
    /// <summary>
    /// x is the boxed bool passed to BeginInvokeOnUIThread.
    /// </summary>
    void OnToolWindowEnabledStateChanged(object x)
    {
        if (_ToolWindowButtonCommand != null)
            _ToolWindowButtonCommand.Enabled = (bool) x;
    }

    /// <summary>
    /// Fetches only an existing window and shows no error dialogs. Once the state is Disabled,
    /// repeat calls do nothing; otherwise the command is disabled, the control notified, and the
    /// frame and window hidden.
    /// </summary>
    public void Disable()
    {
        if(_toolWindow == null)
            _toolWindow = _ToolWindow(false, true);
        if(_ToolWindowState != ToolWindowState.Disabled)
        {
            _ToolWindowState = ToolWindowState.Disabled;
            _UIThreadLock.BeginInvokeOnUIThread(OnToolWindowEnabledStateChanged, false);

            if (_toolWindow != null)
            {
                _ControlClass ctrl = _toolWindow.GetControl(false);
                if (ctrl != null)
                    ctrl.OnWindowDisablingFromArbitraryThread();
            }

            IVsWindowFrame frame = _toolWindow != null ? _toolWindow.Frame as IVsWindowFrame : null;
            if (frame != null)
                frame.Hide();

            if (_toolWindow == null)
                return;
            _toolWindow.Hide();
        }
    }

    /// <summary>
    /// Run by the menu command. Unlike ShowToolWindow it always shows and activates the frame, and
    /// it throws if the control is not enabled.
    /// </summary>
    void OnShowCallback()
    {
        if (_toolWindow == null)
            _toolWindow = _ToolWindow(true, false);

        _WindowClass window = _toolWindow;
        if (window == null)
            return;

        _ControlClass ctrl = window.GetControl(true);

        if (!ctrl.IsEnabled)
            throw new Exception("Your edition of VisualGDB does not support this feature");

        IVsWindowFrame frame = window.Frame as IVsWindowFrame;
        if (frame == null)
            return;

        frame.Show();
        ctrl.OnShownViaMenuCommand();
        _ToolWindowState = ToolWindowState.Shown;
    }

    /// <summary>
    /// True from a show until Disable; Deactivate and DisableWindow leave it unchanged.
    /// </summary>
    public bool IsShown
    {
        get { return _ToolWindowState == ToolWindowState.Shown; }
    }

    /// <summary>
    /// False when no window has been fetched.
    /// </summary>
    public bool IsHidden
    {
        get
        {
            _WindowClass window = _toolWindow;
            if (window == null)
                return false;
            return window.IsHidden;
        }
    }

    /// <summary>
    /// Clears the window's load-in-progress flag, fetching an existing window without caching it,
    /// then asks CloseRequested. With several subscribers only the last result counts, and with
    /// none the result is false.
    /// </summary>
    public bool TryClose(SessionContext sessionContext, global::ActivationContext activationContext, DebugSession session)
    {
        _WindowClass curwnd = _toolWindow;
        if (curwnd == null)
            curwnd = _ToolWindow(false, false);
        if (curwnd != null)
            curwnd.SetLoadInProgress(false);

        CloseRequestHandler handler = CloseRequested;
        if (handler != null && handler(sessionContext, activationContext, session))
            return true;

        return false;
    }

    /// <summary>
    /// Returns null on failure, after reporting the exception in a dialog unless bSilent is set.
    /// </summary>
    private _WindowClass _ToolWindow(bool bCreateIfMissing = true, bool bSilent = false)
    {
        try
        {
            return Package.GetToolWindow<_WindowClass>(bCreateIfMissing);
        }
        catch (Exception ex)
        {
            if (!bSilent)
                Dialogs2.ReportException(ex);
            return null;
        }
    }

    /// <summary>
    /// Does not create the window; it only marks an existing one as loading.
    /// </summary>
    public void ResetWindow()
    {
        _WindowClass window = _ToolWindow(false, false);
        if (window == null)
            return;
        window.SetLoadInProgress(true);
    }

    /// <summary>
    /// Only disables the command; the window and state stay as they are.
    /// </summary>
    public virtual void Deactivate()
    {
        _UIThreadLock.BeginInvokeOnUIThread(OnToolWindowEnabledStateChanged, false);
    }

    public void Enable()
    {
        _UIThreadLock.BeginInvokeOnUIThread(OnToolWindowEnabledStateChanged, true);
    }

    /// <summary>
    /// Notifies the control and disables the command, but unlike Disable it neither hides the
    /// window nor changes IsShown.
    /// </summary>
    public void DisableWindow()
    {
        if (_toolWindow != null)
        {
            _ControlClass ctrl = _toolWindow.GetControl(false);
            if (ctrl != null)
                ctrl.OnWindowDisablingFromArbitraryThread();
        }
        Deactivate();
    }

    /// <summary>
    /// Null until a window has been fetched; passes false to GetControl.
    /// </summary>
    public _ControlClass GetControl()
    {
        _WindowClass wnd = _toolWindow;
        if(wnd == null)
            return null;
        return wnd.GetControl(false);
    }

    private enum ToolWindowState
    {
        Unset,
        Shown,
        Disabled,
    }
}
