/*
 * Hosts a portable tool control inside a WPF ContentControl. The control is built lazily through a
 * factory, and its WPF element, if it has one, is themed, registered for focus and set as Content.
 * Show, activation and visibility callbacks rebuild the control when it is missing and forward a
 * focus state to it. OnToolWindowClosed tears the control down, and the same teardown runs
 * whenever the service host raises Changed, so the next show builds a fresh control. Title changes
 * from the inner control are raised again by the host.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using GardaTec;
using Dravidor.GUI.Portable.AttachedProperties;
using System;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;

public partial class ToolWindowHost<TControl>: ContentControl, IToolWindowBase, IActivationProvider where TControl: IPortableToolWindow
{
	readonly Func<TControl> _ControlFactory;
	TControl _Control;

	public TControl InnerControl
	{
		get { return _Control; }
		private set { _Control = value; }
	}

	/// <summary>
	/// Focuses the primary target only when asked to and when the inner UI is a WPF Control. Either
	/// way it returns the inner control.
	/// </summary>
	public TControl FocusInnerControl(bool focusOnPrimaryTarget)
	{
		var ctrl = this.InnerControl.Control as Control;
		if (ctrl != null && focusOnPrimaryTarget)
			AdvancedFocusManager.FocusOnPrimaryTarget(ctrl);
		return InnerControl;
	}

	public ToolWindowHost(Func<TControl> controlFactory)
	{
		_ControlFactory = controlFactory;
		// The host only follows Changed when the action runner is a ServiceHost.
		// OnToolWindowClosed removes this handler.
		if (AppHost.ActionRunner is ServiceHost migration)
			migration.Changed += HandleMigrationCompleted;
		EnsureControlIsCreated();
	}

	void OnInnerTitleChanged(object sender, EventArgs e)
	{
		// The new title is read from the inner control's Name.
		TitleChanged?.Invoke(this, new TitleChangedEventArgs() { NewText = InnerControl.Name });
	}

	bool IToolWindowBase.IsEnabled => true;

	public FrameworkElement HostedElement => this;

	public event EventHandler<TitleChangedEventArgs> TitleChanged;

	private void EnsureControlIsCreated()
	{
		// Returns early when a control already exists, so callers can call this repeatedly.
		if (InnerControl != null)
			return;
		var control = _ControlFactory();
		if (control == null)
			throw new Exception("Failed to create inner control");

		InnerControl = control;
		InnerControl.TitleChanged += OnInnerTitleChanged;

		// Only a WPF Control is themed and set as Content. Any other inner UI leaves Content
		// unchanged.
		var uiControl = InnerControl.Control as Control;
		if (uiControl != null)
		{
			AppHost.GUIService.ThemingEngine.ThemeControl(uiControl);
			AppHost.GUIService.Install(uiControl);
			// The themed fallback style is applied only when no style is set.
			if (uiControl.Style == null)
				uiControl.Style = uiControl.TryFindResource("ThemedToolControl") as Style;

			AdvancedFocusManager.SetAdvancedFocusRole(uiControl, AdvancedFocusRole.FocusInitiator);
			Content = uiControl;
		}
	}

	public void OnShownViaMenuCommand()
	{
		EnsureControlIsCreated();
		InnerControl?.OnFocusStateChanged(FocusState.Focused);
		GiveFocusAfterShowingViaCommand();
	}

	private void GiveFocusAfterShowingViaCommand()
	{
		var ctrl = Content as Control;
		if (ctrl != null)
		{
			// Focus is queued at background priority, so it runs after higher-priority dispatcher
			// work instead of at once.
			AppHost.BeginInvoke(
				() => AdvancedFocusManager.FocusOnPrimaryTarget(ctrl),
				DispatchPriority.Background);
		}
	}

	public void OnToolWindowActivating()
	{
		EnsureControlIsCreated();
		InnerControl?.OnFocusStateChanged(FocusState.Focused);
	}

	public void OnToolWindowVisibilityChanged(bool isVisible)
	{
		if (isVisible)
			EnsureControlIsCreated();

		// Visible maps to Focused, and hidden maps to Unfocused.
		InnerControl?.OnFocusStateChanged(isVisible ? FocusState.Focused : FocusState.Unfocused);

		if (isVisible)
			GiveFocusAfterShowingViaCommand();
	}

	public void OnWindowDisablingFromArbitraryThread()
	{
	}

	public void SetLoadInProgressStatus(bool inProgress)
	{
	}

	public object GetInnerControl()
	{
		return InnerControl;
	}

	object IActivationProvider.GetValue() => GetInnerControl();

	/// <summary>
	/// Releases the inner control (disposing it when it is disposable) and stops following the
	/// service host; showing the window again creates a new inner control.
	/// </summary>
	public void OnToolWindowClosed()
	{
		// The handler is removed before the null check, so it is also removed when no control
		// exists.
		if (AppHost.ActionRunner is ServiceHost migration)
			migration.Changed -= HandleMigrationCompleted;

		var control = InnerControl;
		if (control == null)
			return;
		control.TitleChanged -= OnInnerTitleChanged;
		// Clearing InnerControl lets EnsureControlIsCreated call the factory again later.
		InnerControl = default(TControl);
		Content = null;
		(control as IDisposable)?.Dispose();
	}

	private void HandleMigrationCompleted(object sender, EventArgs e)
	{
		OnToolWindowClosed();
	}
}
