/*
 * Controls one Visual Studio tool window of type TWindowClass that hosts a TControlClass control,
 * along with an optional menu command that shows it. ActivateWindow gets the frame when first
 * needed and shows it according to an activation mode. It subscribes once to the control's own
 * activation requests, which it maps to modes through activationService. It then posts initializer
 * callbacks through activationService. In Delayed mode on a dormant window, the initializers are
 * stored in Frame.DeferredAction instead and run on a later activation. DisableWindow, Disable,
 * Enable and Suspend switch the command state through activationService.Send and notify the
 * control. The state field tracks None, Active or Disabled.
 */
using System;
using System.ComponentModel.Design;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.VSPackage;
using VisualGDB.Add_In;
using GalleRio.GUI;

class ToolWindowController<TControlClass, TWindowClass, TActivationReasonEnum> : ControllerBase
    where TControlClass : class, IToolWindowBase
    where TWindowClass : ControlToolWindowBase<TControlClass>
{
    /// <summary>
    /// Holds the package, which is used to get the tool window and register the command.
    /// </summary>
    readonly VisualGDBPackageCommon DTE;
    /// <summary>
    /// Stays null when the controller is created without a menu command ID.
    /// </summary>
    ActivationCommand Command;
    ActivationService activationService;
    TWindowClass Frame;
    WindowState state;
    /// <summary>
    /// Keeps the activation event subscription to a single one per controller.
    /// </summary>
    bool wasActivationHookCalled;

    public event QueryHandler QueryRequested;

    /// <summary>
    /// The command starts disabled and is enabled when the window activates or when Enable is
    /// called.
    /// </summary>
    public ToolWindowController(ActivationService activationService, VisualGDBPackageCommon dte, CommandGroup? menuCommandID, bool supportsDevelopment = false)
        : this(activationService, dte)
    {
        if (menuCommandID.HasValue)
        {
            Command = new ActivationCommand(Show, dte, menuCommandID.Value, supportsDevelopment);
            Command.Enabled = false;
            dte.CommandManager.RegisterItem(Command);
        }
    }

    public ToolWindowController(ActivationService activationService, VisualGDBPackageCommon dte)
    {
        DTE = dte;
        this.activationService = activationService;
        // Registers the reason enum so that ActivateWithReason can map each reason to an
        // activation mode.
        this.activationService.RegisterEnum(typeof(TActivationReasonEnum));
    }

    public void SetControlPage(int page)
    {
        // Frame is used directly, so the window must already have been obtained by an earlier
        // activation or disable.
        Frame.DelayReactivation(page);
    }

    public TControlClass ActivateWithReason(TActivationReasonEnum reason, Action<TControlClass> controlInitializer = null)
    {
        return ActivateWindow(controlInitializer, activationService.GetActivationMode(reason));
    }

    public TControlClass ActivateWindow(Action<TControlClass> controlInitializer = null, ToolWindowActivationMode activationMode = ToolWindowActivationMode.Implicit)
    {
        if (Frame == null)
            Frame = GetWindowInternal(true, false);

        if (Frame == null)
            return null;

        // Takes any pending deferred initializer and clears it in one atomic step, so that
        // initializer runs at most once.
        var savedInitializer = Interlocked.Exchange(ref Frame.DeferredAction, null);
        var shell = (IVsWindowFrame)Frame.Frame;
        // EnsureVisible shows without focus only when the content is not visible, and Explicit
        // always shows with focus. Other modes act only on a dormant window: Delayed stores the
        // initializers, combining the old one first and then the new one, while the rest show
        // without focus.
        if (activationMode == ToolWindowActivationMode.EnsureVisible)
        {
            if (!Frame.IsContentVisible)
                shell.ShowNoActivate();
        }
        else if (activationMode == ToolWindowActivationMode.Explicit)
            shell.Show();
        else if (Frame.IsDormant)
        {
            if (activationMode == ToolWindowActivationMode.Delayed)
                Frame.DeferredAction = savedInitializer + controlInitializer;
            else
                shell.ShowNoActivate();
        }

        var control = Frame.GetControl(true);
        if (control == null)
            return null;

        if (!wasActivationHookCalled)
        {
            wasActivationHookCalled = true;

            // The control either raises activation requests itself or provides an inner object
            // that does.
            if (control is IActivationSource<TActivationReasonEnum> typedActivatable)
                typedActivatable.ActivateRequested += (reason) => this.ActivateWithReason(reason);
            else if (control is IActivationProvider activationProvider)
            {
                if (activationProvider.GetValue() is IActivationSource<TActivationReasonEnum> innerTypedActivatable)
                    innerTypedActivatable.ActivateRequested += (reason) => this.ActivateWithReason(reason);
            }
        }
        state = WindowState.Active;

        // A control that reports itself disabled turns the whole window off, and the caller gets
        // null.
        if (!control.IsEnabled)
        {
            DisableWindow();
            return null;
        }

        // When initializers were deferred, activation hooks and initializers wait for the later
        // activation. Otherwise the saved initializer runs before the new one, and failures are
        // logged rather than thrown.
        if (Frame.DeferredAction == null)
        {
            control.OnToolWindowActivating();

            if (controlInitializer != null || savedInitializer != null)
                activationService.Post(_ => { try { savedInitializer?.Invoke(control); controlInitializer?.Invoke(control); } catch (Exception ex) { Diagnostics2.Log.Error(ex, "failed to run control initializer"); } }, null);
        }

        activationService.Send(SetCommandEnabled, true);
        return control;
    }

    public TControlClass ShowWindow(Action<TControlClass> controlInitializer, bool focusOnControl)
    {
        return ActivateWindow(controlInitializer, focusOnControl ? ToolWindowActivationMode.Explicit : ToolWindowActivationMode.Implicit);
    }

    /// <summary>
    /// Creates the control if needed and runs updater at once. Any exception from updater is
    /// swallowed.
    /// </summary>
    public void ExecuteOnControl(Action<TControlClass> updater)
    {
        var state = Frame;
        if (state == null)
            return;
        var control = state.GetControl(true);
        if (control == null)
            return;
        try { updater(control); } catch { }
    }

    /// <summary>
    /// Uses only an existing control and runs updater through AppHost.Invoke. It does nothing if
    /// the window or control does not exist.
    /// </summary>
    public void ScheduleControlAction(Action<TControlClass> updater)
    {
        TWindowClass state = Frame;
        if (state == null)
            return;

        TControlClass control = state.GetControl(false);
        if (control == null)
            return;

        AppHost.Invoke(() => { updater(control); return 0; });
    }

    void SetCommandEnabled(object val)
    {
        if (Command != null)
            Command.Enabled = (bool)val;
    }

    /// <summary>
    /// Gets the window without creating it and with warnings suppressed. A second call while
    /// already disabled returns early. Otherwise it notifies the control, then hides and suspends
    /// the frame.
    /// </summary>
    public void DisableWindow()
    {
        if (Frame == null)
            Frame = GetWindowInternal(false, true);

        if (state == WindowState.Disabled)
            return;
        state = WindowState.Disabled;
        activationService.Send(SetCommandEnabled, false);

        Frame?.GetControl(false)?.OnWindowDisablingFromArbitraryThread();
        (Frame?.Frame as IVsWindowFrame)?.Hide();
        Frame?.Suspend();
    }

    /// <summary>
    /// Handler for the menu command. Unlike ActivateWindow, it throws for a disabled control rather
    /// than disabling the window.
    /// </summary>
    private void Show()
    {
        if (Frame == null)
            Frame = GetWindowInternal(true, false);

        var frame = Frame;
        if (frame == null)
            return;

        var control = frame.GetControl(true);
        if (control == null)
            return;
        if (!control.IsEnabled)
            throw new Exception("Your edition of VisualGDB does not support this feature");

        var shell = frame.Frame as IVsWindowFrame;
        if (shell == null)
            return;
        shell.Show();

        control.OnShownViaMenuCommand();
        state = WindowState.Active;
    }

    public bool IsActivated => state == WindowState.Active;
    /// <summary>
    /// True when the window exists and is dormant (hidden).
    /// </summary>
    public bool IsHidden => Frame != null && Frame.IsDormant;

    /// <summary>
    /// Clears the window's load-in-progress mark, then returns the QueryRequested result, or false
    /// when nothing is subscribed.
    /// </summary>
    public bool QueryCommandStatus(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost result)
    {
        var window = Frame;
        if (window == null)
            window = GetWindowInternal(false, false);

        window?.SetLoadInProgress(false);

        return QueryRequested?.Invoke(context, arguments, result) ?? false;
    }

    /// <summary>
    /// On failure it returns null and reports the exception unless suppressWarnings is set.
    /// </summary>
    TWindowClass GetWindowInternal(bool create = true, bool suppressWarnings = false)
    {
        try
        {
            return DTE.GetToolWindow<TWindowClass>(create);
        }
        catch (Exception ex)
        {
            if (!suppressWarnings)
                ErrorReporter.ReportException(ex);
            return null;
        }
    }

    /// <summary>
    /// Marks load in progress only on a window that already exists, and does not store the window
    /// in Frame.
    /// </summary>
    public void ShowExistingWindow()
    {
        var window = GetWindowInternal(false, false);
        if (window == null)
            return;

        window.SetLoadInProgress(true);
    }

    public virtual void Disable()
    {
        activationService.Send(SetCommandEnabled, false);
    }

    public void Enable()
    {
        activationService.Send(SetCommandEnabled, true);
    }

    /// <summary>
    /// Notifies the control and disables the command, but unlike DisableWindow it does not hide the
    /// window or change state.
    /// </summary>
    public void Suspend()
    {
        Frame?.GetControl(false)?.OnWindowDisablingFromArbitraryThread();
        Disable();
    }

    public TControlClass GetControl()
    {
        return Frame?.GetControl(false);
    }

    /// <summary>
    /// Menu command that calls the handler when invoked. The second base argument is picked by
    /// supportsDevelopment.
    /// </summary>
    class ActivationCommand : CommandBase2
    {
        readonly ThreadStart handler;

        public ActivationCommand(ThreadStart handler, VisualGDBPackageCommon package, CommandGroup commandID, bool supportsDevelopment)
            : base(commandID, supportsDevelopment ? "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}" : "{ADFC4E61-0397-11D1-9F4E-00A0C911004F}")
        {
            this.handler = handler;
        }

        // The window command always shows; whether it can be used is its Enabled state.
        protected override bool UpdateState() => true;

        protected override void Invoke()
        {
            handler?.Invoke();
        }
    }

    public delegate bool QueryHandler(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost result);

    /// <summary>
    /// None is the initial state, and IsActivated is true only for Active.
    /// </summary>
    enum WindowState
    {
        None = 0,
        Active = 1,
        Disabled = 2,
    }
}
