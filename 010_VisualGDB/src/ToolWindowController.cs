/*
 * Manages one tool window pane of a package for a given control type and activation-reason enum.
 * It finds or creates the pane when needed, shows it according to an activation mode, and
 * subscribes the control's activation requests back into GetControl. An optional menu command is
 * enabled or disabled through the dispatcher as the window becomes Active or Disabled. As an
 * ISourceScanner, Scan reattaches the control and passes the debug state to MessageFilter.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Threading;
using VisualGDB.Add_In;
using VisualGDB.VSPackage;

internal class ToolWindowController<_ControlClass, _WindowClass, _ActivationReasonEnum> : ISourceScanner where _ControlClass : class, IToolWindowControl
                                                                  where _WindowClass : ToolWindowPaneBase<_ControlClass>
{
    /// <summary>
    /// Shared package state: the pane cache mWindow is filled lazily, mState starts as None, and
    /// mFirstActivation makes sure the ActivateRequested subscription is attempted only once.
    /// </summary>
    private readonly VisualGDBPackageCommon mPackage;
    private ToolWindowCommand mCommand;
    private ServiceProvider2 mDispatcher;
    private _WindowClass mWindow;
    private ActivationState mState;
    private bool mFirstActivation;

    public event MessageFilterHandler MessageFilter;

    /// <summary>
    /// When a command ID is given, the menu command opens the window through _activate and starts
    /// disabled; it is enabled only after a successful ActivateToolWindow.
    /// </summary>
    public ToolWindowController(ServiceProvider2 dispatcher, VisualGDBPackageCommon package, CommandId? commandId, bool placeInPictureHost = false) : this(dispatcher, package)
    {
        if (commandId.HasValue)
        {
            mCommand = new ToolWindowCommand(_activate, package, commandId.Value, placeInPictureHost);
            mCommand.Enabled = false;
            package.CommandManager.RegisterCommand(mCommand);
        }
    }

    public ToolWindowController(ServiceProvider2 dispatcher, VisualGDBPackageCommon package)
    {
        mPackage = package;
        mDispatcher = dispatcher;
        // Registers the reason enum with the dispatcher, which GetControl later relies on to map a
        // reason to an activation mode.
        mDispatcher.RegisterEnumType(typeof(_ActivationReasonEnum));
    }

    public void NotifyWindow(int commandId)
    {
        mWindow.Update(commandId);
    }

    /// <summary>
    /// The dispatcher turns the reason into a ToolWindowActivationMode, so each reason chooses how
    /// much the window is brought forward.
    /// </summary>
    public _ControlClass GetControl(_ActivationReasonEnum reason, Action<_ControlClass> onInitialized = null)
    {
        return ActivateToolWindow(onInitialized, mDispatcher.GetActivationMode(reason));
    }

    /// <summary>
    /// Returns null when the pane cannot be created, the control is unavailable, or the control is
    /// disabled; a disabled control also pauses the controller.
    /// </summary>
    public _ControlClass ActivateToolWindow(Action<_ControlClass> onInitialized = null, ToolWindowActivationMode activationMode = ToolWindowActivationMode.Default)
    {
        if (mWindow == null)
            mWindow = _getWindowIfExists(true);

        if (mWindow == null)
            return null;

        // Atomically takes and clears any initializer that an earlier ActivateControl call left
        // pending, so it runs only once.
        var initializer = Interlocked.Exchange(ref mWindow.CustomControlInitializer, null);
        var frame = (IVsWindowFrame)mWindow.Frame;

        // DoNotActivate shows the frame without focus unless the pane asks always to be activated.
        // ActivateWindow shows and focuses it. Other modes act only on an already visible pane.
        if (activationMode == ToolWindowActivationMode.DoNotActivate)
        {
            if (!mWindow.AlwaysActivateWhenInvoked)
                frame.ShowNoActivate();
        }
        else if (activationMode == ToolWindowActivationMode.ActivateWindow)
            frame.Show();
        else if (mWindow.Visible)
        {
            // ActivateControl does not run onInitialized now; it stores it on the pane, and the
            // non-null CustomControlInitializer below skips this call's activation work.
            if (activationMode == ToolWindowActivationMode.ActivateControl)
                mWindow.CustomControlInitializer = onInitialized;
            else
                frame.ShowNoActivate();
        }

        var control = mWindow.GetControlMaybeAttach(true);

        if (control == null)
            return null;

        // The flag is set before the type checks, so a control exposing no activation source is
        // not inspected again. The source may be the control itself or the value of an
        // IValueProvider wrapper.
        if (!mFirstActivation)
        {
            mFirstActivation = true;
            var ccontrol = control as IActivationSource<_ActivationReasonEnum>;
            if (ccontrol != null)
                ccontrol.ActivateRequested += ccontrol_ActivateRequested;
            else
            {
                var pcontrol = control as IValueProvider;
                if (pcontrol != null)
                {
                    var ccontrol2 = pcontrol.GetValue() as IActivationSource<_ActivationReasonEnum>;
                    if (ccontrol2 != null)
                        ccontrol2.ActivateRequested += ccontrol_ActivateRequested;
                }
            }
        }

        mState = ActivationState.Active;
        
        if (!control.IsEnabled)
        {
            Pause();
            return null;
        }

        // Runs OnToolWindowActivating, then posts both initializers to the dispatcher, pending one
        // first. Exceptions from the initializers are logged, not thrown.
        if (mWindow.CustomControlInitializer == null)
        {
            control.OnToolWindowActivating();

            if (onInitialized != null || initializer != null)
            {
                mDispatcher.Post(state =>
                {
                    try
                    {
                        initializer?.Invoke(control);
                        onInitialized?.Invoke(control);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.LogException(ex, "failed to run control initializer");
                    }
                }, null);
            }
        }

        mDispatcher.Dispatch(setCommandEnabled, true);
        return control;
    }

    /// <summary>
    /// Sends the control's own activation requests through GetControl so the reason's activation
    /// mode applies.
    /// </summary>
    private void ccontrol_ActivateRequested(_ActivationReasonEnum obj)
    {
        GetControl(obj);
    }

    public _ControlClass ShowToolWindow(Action<_ControlClass> onActivated, 
        bool placeInForeground)
    {
        return ActivateToolWindow(onActivated, placeInForeground ? ToolWindowActivationMode.ActivateWindow : ToolWindowActivationMode.Default);
    }

    /// <summary>
    /// Does nothing when the pane has not been created yet; exceptions thrown by the callback are
    /// swallowed.
    /// </summary>
    public void RunOnControl(Action<_ControlClass> onActivated)
    {
        _WindowClass wnd = mWindow;
        if (wnd == null)
            return;

        var ctrl = wnd.GetControlMaybeAttach(true);
        if (ctrl == null)
            return;

        try
        {
            onActivated(ctrl);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does not attach a control; the callback runs on the GUI thread only if the pane already has
    /// one.
    /// </summary>
    public void RunWhenReady(Action<_ControlClass> onActivated)
    {
        _WindowClass wnd = mWindow;
        if (wnd == null)
            return;

        _ControlClass ctrl = wnd.GetControlMaybeAttach(false);
        if (ctrl == null)
            return;

        ExtensibilityHelper.RunOnGuiThread<int>(() =>
        {
            onActivated(ctrl);
            return 0;
        });
    }

    private void setCommandEnabled(object state)
    {
        if (mCommand != null)
            mCommand.Enabled = (bool)state;
    }

    /// <summary>
    /// Looks up the pane without creating it and without logging errors. When not already Disabled,
    /// it disables the command, tells the control it is being disabled, hides the frame and
    /// detaches it. Repeat calls do nothing.
    /// </summary>
    public void Pause()
    {
        if (mWindow == null)
            mWindow = _getWindowIfExists(false, true);

        if (mState != ActivationState.Disabled)
        {
            mState = ActivationState.Disabled;
            mDispatcher.Dispatch(setCommandEnabled, false);
            mWindow?.GetControlMaybeAttach(false)?.OnWindowDisablingFromArbitraryThread();
            (mWindow?.Frame as IVsWindowFrame)?.Hide();
            mWindow?.Detach();
        }
    }

    /// <summary>
    /// Handler for the menu command: creates the pane if needed and throws if the control reports
    /// itself disabled. Then it shows the frame, notifies the control and marks the controller
    /// Active.
    /// </summary>
    void _activate()
    {
        if (mWindow == null)
            mWindow = _getWindowIfExists(true, false);

        _WindowClass wnd = mWindow;
        if (wnd == null)
            return;
        
        _ControlClass ctrl = wnd.GetControlMaybeAttach(true);
        if (ctrl == null)
            return;
        if (!ctrl.IsEnabled)
            throw new Exception("Your edition of VisualGDB does not support this feature");

        IVsWindowFrame frame = ((ToolWindowPane)wnd).Frame as IVsWindowFrame;

        if (frame == null)
            return;

        frame.Show();
        ctrl.OnShownViaMenuCommand();
        mState = ActivationState.Active;
    }

    public bool IsActive
    {
        get
        {
            return mState == ActivationState.Active;
        }
    }

    /// <summary>
    /// A pane that does not exist yet counts as not hidden.
    /// </summary>
    public bool IsHidden
    {
        get
        {
            ToolWindowPaneBase<_ControlClass> wnd = mWindow;
            if (wnd == null)
                return false;

            return !wnd.Visible;
        }
    }

    /// <summary>
    /// Returns true only when a MessageFilter handler is attached and returns true; the control is
    /// reattached first without forcing it.
    /// </summary>
    public bool Scan(DebugStateContext context, IScanContext scanContext, DebugSessionState state)
    {
        _WindowClass wnd = mWindow;
        if (wnd == null)
        {
            wnd = _getWindowIfExists(false, false);
        }
        wnd?.ReattachControl(false);

        if (MessageFilter?.Invoke(context, scanContext, state) == true)
            return true;

        return false;
    }

    /// <summary>
    /// Exceptions from the package are logged unless suppressErrorReports is set and turn into a
    /// null result.
    /// </summary>
    _WindowClass _getWindowIfExists(bool createIfDoesNotExist = true, bool suppressErrorReports = false)
    {
        try
        {
            return mPackage.GetToolWindow<_WindowClass>(createIfDoesNotExist);
        }
        catch (Exception ex)
        {
            if (!suppressErrorReports)
                ErrorLog.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// Forces the control to reattach, but only on a pane that already exists.
    /// </summary>
    public void Reset()
    {
        var wnd = _getWindowIfExists(false, false);
        if (wnd == null)
            return;
        wnd.ReattachControl(true);
    }

    public virtual void DisableCommands()
    {
        mDispatcher.Dispatch(setCommandEnabled, false);
    }

    public void EnableCommands()
    {
        mDispatcher.Dispatch(setCommandEnabled, true);
    }

    /// <summary>
    /// Sends the control the same disabling notification as Pause and disables the command, leaving
    /// mState and the frame as they are.
    /// </summary>
    public void Resume()
    {
        mWindow?.GetControlMaybeAttach(false)?.OnWindowDisablingFromArbitraryThread();
        DisableCommands();
    }

    public _ControlClass GetExistingControl()
    {
        _WindowClass wnd = mWindow;
        if (wnd == null)
            return null;
        else
            return wnd.GetControlMaybeAttach(false);
    }

    private class ToolWindowCommand : CommandBase
    {
        private ThreadStart mHandler;

        /// <summary>
        /// The third base argument is one of two fixed GUID strings, chosen by placeInPictureHost.
        /// </summary>
        public ToolWindowCommand(ThreadStart handler, VisualGDBPackageCommon package, CommandId commandId, bool placeInPictureHost)
            : base(package, new CommandID(typeof(CommandId).GUID, (int)commandId), placeInPictureHost ? "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}" : "{ADFC4E61-0397-11D1-9F4E-00A0C911004F}")
        {
            mHandler = handler;
        }

        public override void Execute()
        {
            mHandler?.Invoke();
        }
    }

    /// <summary>
    /// None is the initial value, so the first Pause always goes through its disabling steps.
    /// </summary>
    private enum ActivationState
    {
        None = 0,
        Active = 1,
        Disabled = 2,
    }

    public delegate bool MessageFilterHandler(DebugStateContext context, IScanContext scanContext, DebugSessionState state);
}
