/*
 * Hosts a control that is created on demand inside a Visual Studio tool window pane, and passes
 * the frame's show, hide and close notifications on to that control. The base class keeps a
 * dormant flag and the last frame-show state in two copies, one for design mode and one for debug
 * mode. It picks the copy each time by asking the shell debugger for its current mode.
 * LazyControlToolWindow supplies the control. When the package host accepts a deferred creation, a
 * placeholder is shown first and the real control replaces it later; otherwise the control is
 * built and wrapped at once. The other subclasses fix the factory or inspect keydown messages
 * before the base pane handles them.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.SmartTextEditors;
using Dravidor.GUI.WPF;
using GardaTec;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.VSPackage;
using GalleRio.GUI;

/// <summary>
/// All window panes are built on top of ToolWindowPane and must have their own GUID.
/// </summary>
public abstract class ControlToolWindowBase<_ControlClass> : ToolWindowPane, IVsWindowFrameNotify, IVsWindowFrameNotify2 where _ControlClass : IToolWindowBase
{
	/// <summary>
	/// Called by GetControl implementations to build the control. In the lazy subclass a null
	/// result caches nothing, so the next call with createIfNeeded runs the factory again.
	/// </summary>
	protected readonly Func<_ControlClass> ControlFactory;

	/// <summary>
	/// Creates an instance of the tool window
	/// </summary>
	/// <param name="imageIndex">Index to the bitmap for the tool window icon</param>
	/// <param name="caption">Text to be placed in the tool window title bar</param>
	/// <param name="createWindow">A function that produces the control to be displayed by the tool window.</param>
	/// <param name="hideInDebugMode">Allows windows to behave differently in debug mode.</param>
	protected ControlToolWindowBase(ToolWindowImage imageIndex, string caption, Func<_ControlClass> createWindow, bool hideInDebugMode) : base(null)
	{
		// Captures the dispatcher of the thread running the constructor; OnShow posts the deferred
		// action and the automatic re-show to it.
		ControlFactory = createWindow; m_HideInDebugMode = hideInDebugMode; m_UIThread = Dispatcher.CurrentDispatcher;
		this.Caption = caption;
		this.BitmapResourceID = 300;
		// The enum value selects the icon's index within the bitmap resource set on the line
		// above.
		this.BitmapIndex = (int)imageIndex;
		if (Window == null)
		{
			// CreateContent runs from the base constructor, before any subclass constructor body,
			// so overrides can rely only on field initializers. A null result leaves Content
			// unset.
			var content = CreateContent();
			if (content != null)
				this.Content = content;
		}
	}

	protected override void Initialize()
	{
		base.Initialize();
		// Until Initialize runs, m_Debugger is null, IsInDebugMode reports false, and all state
		// goes to the design-mode copies.
		m_Debugger = (IVsDebugger)GetService(typeof(SVsShellDebugger));
	}

	/// <summary>This <see cref="System.Windows.Forms.IWin32Window"/> will be the parent window for any modal dialogs displayed by the tool window.</summary>
	public override System.Windows.Forms.IWin32Window Window { get { return m_WindowPaneHost; } }

	public override void OnToolWindowCreated()
	{
		base.OnToolWindowCreated();
		IsDormant = false;
	}

	private readonly bool m_HideInDebugMode;

	/// <summary>
	/// Starts true in both modes. It is cleared by creation or by a show or tab activation, and set
	/// by Suspend, OnClose or a second WinHidden in a row. Entering debug mode switches to a
	/// separate flag.
	/// </summary>
	public bool IsDormant {
		get { return !IsInDebugMode ? m_HideCachedInstance_Design : m_HideCachedInstance_Debug; }
		private set {
			if (IsInDebugMode)
				m_HideCachedInstance_Debug = value;
			else
				m_HideCachedInstance_Design = value;
		}
	}

	/// <summary>
	/// The last frame-show value seen in the current mode, initially WinHidden. OnShow uses it to
	/// recognise consecutive hides.
	/// </summary>
	private __FRAMESHOW previousValue {
		get {
			return IsInDebugMode ? m_previousValue_Debug : m_previousValue_Design;
		}
		set {
			if (IsInDebugMode)
				m_previousValue_Debug = value;
			else
				m_previousValue_Design = value;
		}
	}
	private DateTime m_ReactivateAt;
	/// <summary>
	/// For the next ms milliseconds, any hide, deactivate or close notification queues a re-show.
	/// Example: after DelayReactivation(500), a hide 200 ms later is re-shown, but a hide 600 ms
	/// later is not.
	/// </summary>
	public void DelayReactivation(int ms) { m_ReactivateAt = DateTime.Now.AddMilliseconds(ms); }
	public int OnDockableChange(int fDockable) { return VSConstants.S_OK; }
	public int OnMove() { return VSConstants.S_OK; }

	private bool IsInDebugMode {
		get {
			if (m_Debugger == null)
				return false;
			// GetMode writes into a one-element array; any mode other than design, such as run or
			// break, counts as debug.
			var mode = new DBGMODE[1];
			m_Debugger.GetMode(mode);
			return mode[0] != DBGMODE.DBGMODE_Design;
		}
	}

	/// <summary>
	/// Uses WinForms visibility when Window is a WinForms control, otherwise the WPF IsVisible of
	/// Content; it is false when neither applies.
	/// </summary>
	public bool IsContentVisible
	{
		get
		{
			var control = this.Window as System.Windows.Forms.Control;
			if (control != null)
				return control.Visible;

			var el = Content as UIElement;
			return el != null && el.IsVisible;
		}
	}

	public virtual int OnShow(int fShow)
	{
		switch ((__FRAMESHOW)fShow)
		{
			case __FRAMESHOW.FRAMESHOW_WinShown:
			case __FRAMESHOW.FRAMESHOW_TabActivated:
				IsDormant = false;
				// Passing false means a show never builds the control. If none exists yet, the
				// deferred action stays pending for a later show.
				var instance = GetControl(false);
				if (instance != null)
				{
					instance.OnToolWindowVisibilityChanged(true);
					// Taking the action and clearing it in one atomic step makes it run at most
					// once, even if several shows arrive. It runs after this callback returns, and
					// its exceptions are logged rather than passed on.
					var deferredAction = Interlocked.Exchange(ref DeferredAction, null);
					if (deferredAction != null)
						m_UIThread.BeginInvoke(new Action(() =>
						{
							try
							{
								deferredAction(instance);
							}
							catch (Exception ex)
							{
								Diagnostics2.Log.Error(ex, "failed to initialize " + typeof(_ControlClass).Name);
							}
						}));
				}
				break;
			case __FRAMESHOW.FRAMESHOW_WinHidden:
			case __FRAMESHOW.FRAMESHOW_TabDeactivated:
			case __FRAMESHOW.FRAMESHOW_WinClosed:
				var control = GetControl(false);
				if (control != null)
					control.OnToolWindowVisibilityChanged(false);
				// Example: WinShown, then WinHidden leaves the window active; a second WinHidden
				// marks it dormant. At startup previousValue is already WinHidden, so a first
				// WinHidden also marks it dormant.
				if (fShow == (int) __FRAMESHOW.FRAMESHOW_WinHidden && previousValue == __FRAMESHOW.FRAMESHOW_WinHidden)
					IsDormant = true;
				// The re-show waits until the application is idle, after the hide has finished.
				// Errors from Show are swallowed.
				if (DateTime.Now < m_ReactivateAt)
				{
					m_UIThread.BeginInvoke(new Action(()
						=>
					{
						try
						{
							Diagnostics2.Log.Info("Automatically re-activating " + GetType().Name + " tool window...");
							((IVsWindowFrame)Frame).Show();
						}
						catch
						{
						}
					}), DispatcherPriority.ApplicationIdle);
				}
				break;
		}
		// Recorded for every notification, including ones not handled above, so the
		// consecutive-hide check compares with the last value seen.
		previousValue = (__FRAMESHOW) fShow;
		return VSConstants.S_OK;
	}

	public void Suspend()
	{
		IsDormant = true;
	}

	public int OnSize() { return VSConstants.S_OK; }

	public void SetLoadInProgress(bool inProgress)
	{
		// Builds the control if it does not exist yet, so the status can be set before the window
		// is first shown.
		GetControl(true).SetLoadInProgressStatus(inProgress);
	}

	/// <summary>
	/// Marks the window dormant and notifies the control only if one was built; flags is left
	/// unchanged.
	/// </summary>
	public virtual int OnClose(ref uint flags)
	{
		IsDormant = true;
		var instance = GetControl(false);
		if (instance != null)
			instance.OnToolWindowClosed();
		return VSConstants.S_OK;
	}

	/// <summary>
	/// With createIfNeeded false an implementation must return the existing control or null,
	/// without building one.
	/// </summary>
	public abstract _ControlClass GetControl(bool createIfNeeded);

	private readonly System.Windows.Forms.IWin32Window m_WindowPaneHost;
	private IVsDebugger m_Debugger;
	private __FRAMESHOW m_previousValue_Design = __FRAMESHOW.FRAMESHOW_WinHidden;
	private __FRAMESHOW m_previousValue_Debug = __FRAMESHOW.FRAMESHOW_WinHidden;

	protected abstract System.Windows.Forms.Control GetHostedControl();
	protected abstract System.Windows.FrameworkElement CreateContent();
	private readonly Dispatcher m_UIThread;
	private bool m_HideCachedInstance_Debug = true, m_HideCachedInstance_Design = true;
	/// <summary>
	/// Run once on the control at the next show or tab activation where a control exists; it is
	/// cleared when taken.
	/// </summary>
	public Action<_ControlClass> DeferredAction;
}


public class LazyControlToolWindow<_ControlClass> : ControlToolWindowBase<_ControlClass> where _ControlClass : class, IToolWindowBase
{
	private _ControlClass instance;
	private ContentControl m_FrameworkHost;

	/// <summary>
	/// The control is built only when nothing is cached and createIfNeeded is true. New controls
	/// get the title handler and appearance settings, and are placed into the placeholder host if
	/// one exists.
	/// </summary>
	public override _ControlClass GetControl(bool createIfNeeded)
	{
		if (instance == null && createIfNeeded)
		{
			instance = ControlFactory();
			if (instance != null)
			{
				instance.TitleChanged += OnTitleChanged;
				UpdateAppearance(instance);

				if (m_FrameworkHost != null)
				{
					// An unloaded host gets its content when it loads, through the one-shot Loaded
					// handler.
					if (m_FrameworkHost.IsLoaded)
						m_FrameworkHost.Content = Wrap(instance);
					else
						m_FrameworkHost.Loaded += OnFrameworkHostLoaded;
				}
			}
		}
		return instance;
	}

	private void OnTitleChanged(object sender, TitleChangedEventArgs e)
	{
		// Missing event data clears the caption instead of leaving the old one.
		Caption = e != null ? e.NewText : null;
	}

	protected override System.Windows.Forms.Control GetHostedControl()
	{
		return GetControl(true) as System.Windows.Forms.Control;
	}

	protected override System.Windows.FrameworkElement CreateContent()
	{
		// True means the host accepted EnsureControlCreated to run later. With no package instance
		// or no host, the ?? false takes the immediate path.
		if (VisualGDBPackageCommon.ProvideActiveInstance()?.Host?.TryDeferAction(EnsureControlCreated) ?? false)
		{
			var host = new ContentControl();
			host.Content = new ToolWindowPlaceholder(OnRenderingPlaceholder);
			// Stored so that GetControl, run later by the deferred action, puts the real control
			// into this host.
			m_FrameworkHost = host;
			return host;
		}
		else
			return Wrap(GetControl(true));
	}

	/// <summary>
	/// Called back by the placeholder. It requires an active package instance and throws if there
	/// is none.
	/// </summary>
	private void OnRenderingPlaceholder()
	{
		(VisualGDBPackageCommon.ProvideActiveInstance() ?? throw new Exception("VisualGDB package has not been initialized.")).CloseAllWindows();
	}

	/// <summary>
	/// A WPF element is installed with the GUI service and returned as it is. A WinForms control is
	/// wrapped in a WindowsFormsHost. Anything else, null included, gives null.
	/// </summary>
	private FrameworkElement Wrap(_ControlClass window)
	{
		var fe = window as FrameworkElement;
		if (fe != null)
		{
			AppHost.GUIService.Install(fe);
			return fe;
		}

		if (window is System.Windows.Forms.Control)
			return new System.Windows.Forms.Integration.WindowsFormsHost{ Child = window as System.Windows.Forms.Control};

		return null;
	}

	private void OnFrameworkHostLoaded(object sender, RoutedEventArgs e)
	{
		// The deferred action has usually built the control already, so GetControl returns the
		// cached instance here.
		m_FrameworkHost.Content = Wrap(GetControl(true));
		m_FrameworkHost.Loaded -= OnFrameworkHostLoaded;
	}

	/// <summary>
	/// Applies only to controls that take font callbacks, and only when the package has a
	/// fonts-and-colors reader. Failures are ignored so that styling never stops creation.
	/// </summary>
	private void UpdateAppearance(object control)
	{
		try
		{
			var fw = control as IWpfToolWindowWithFontCallbacks;
			if (fw != null)
			{
				var style = VisualGDBPackageCommon.ProvideActiveInstance(true)?.FontsAndColorsReader;
				if (style != null)
					fw.ApplyVisualSettings(style);
			}
		}
		catch
		{
		}
	}

	protected LazyControlToolWindow(Func<_ControlClass> createWindow, ToolWindowImage imageIndex, string caption, bool hideInDebugMode) : base(imageIndex, caption, createWindow, hideInDebugMode)
	{
	}

	private void EnsureControlCreated()
	{
		// The action handed to TryDeferAction; it builds the control so GetControl can swap it
		// into the placeholder.
		GetControl(true);
	}
}


public class DefaultControlToolWindow<_ControlClass> : LazyControlToolWindow<_ControlClass> where _ControlClass : ToolWindowModel, new()
{
	public DefaultControlToolWindow(ToolWindowImage imageIndex, string caption)
		: base(CreateWindow, imageIndex, caption, true)
	{
	}

	private static _ControlClass CreateWindow()
	{
		// Uses the parameterless constructor required by the new() constraint.
		return Activator.CreateInstance<_ControlClass>();
	}
}

/// <summary>
/// Passes false for hideInDebugMode and otherwise keeps the lazy behaviour unchanged.
/// </summary>
public class FrameworkControlToolWindow<_ControlClass>
	: LazyControlToolWindow<_ControlClass> where _ControlClass : FrameworkElement, IToolWindowBase
{
	public FrameworkControlToolWindow(Func<_ControlClass> createWindow, ToolWindowImage imageIndex, string caption)
		: base(createWindow, imageIndex, caption, false)
	{
	}
}

public partial class PortableToolWindow<_ControlClass> : LazyControlToolWindow<ToolWindowHost<_ControlClass>> where _ControlClass : IPortableToolWindow
{
	/// <summary>
	/// Chosen at construction; keydown previewing happens only when this is set.
	/// </summary>
	private readonly bool m_EnableKeyboardPreview;

	/// <summary>
	/// The window hosts the model that createModel returns in a ToolWindowHost, built when the
	/// window's control is first needed. With enableKeyboardPreview the model sees the window's
	/// key presses before the IDE.
	/// </summary>
	public PortableToolWindow(Func<_ControlClass> createModel, ToolWindowImage imageIndex, string caption, bool enableKeyboardPreview)
		: base(() => new ToolWindowHost<_ControlClass>(createModel), imageIndex, caption, false)
	{
		m_EnableKeyboardPreview = enableKeyboardPreview;
	}

	protected static IGenericIDEWithGUI GetGenericIde()
	{
		// Returns null when no package instance is active or the add-in is not available.
		var addIn = VisualGDBPackageCommon.ProvideActiveInstance()?.EnsureAddInIsInitialized(false);
		if (addIn == null)
			return null;
		return addIn.IdeGuiService;
	}

	protected override bool PreProcessMessage(ref System.Windows.Forms.Message msg)
	{
		const int WM_KEYDOWN = 256;
		// Only keydown messages are inspected; every other message goes straight to base
		// processing.
		if (m_EnableKeyboardPreview && msg.Msg == WM_KEYDOWN)
		{
			var host = GetControl(false);
			if (host != null)
			{
				var ce = host.InnerControl as IPortableToolWindowWithKeyboardPreview;
				if (ce != null)
				{
					// Rebuilds a portable key event from the message parameters. A null result
					// means the key is passed to the base pane.
					var ke = PortableKeyboard.Translate_WM_KEYDOWN((int)msg.WParam, (int)msg.LParam);
					if (ke != null)
						return ce.PreviewKeyPress(ke.Value);
				}
			}
		}
		return base.PreProcessMessage(ref msg);
	}
}

public class KeyboardPreviewToolWindow<_ControlClass>
	: FrameworkControlToolWindow<_ControlClass> where _ControlClass : FrameworkElement, IKeyboardPreviewControl
{
	public KeyboardPreviewToolWindow(Func<_ControlClass> createWindow, ToolWindowImage imageIndex, string caption) : base(createWindow, imageIndex, caption)
	{
	}

	/// <summary>
	/// Keydown order: the control's own preview first, then Escape is offered to a smart text box
	/// around the focused element, then base processing.
	/// </summary>
	protected override bool PreProcessMessage(ref System.Windows.Forms.Message msg)
	{
		const int WM_KEYDOWN = 256;
		const int VK_ESCAPE = 27;
		if (msg.Msg == WM_KEYDOWN)
		{
			var control = GetControl(false);
			if (control != null)
			{
				var ce = control as IToolWindowWithKeyboardPreview;
				if (ce != null)
				{
					var ke = PortableKeyboard.Translate_WM_KEYDOWN((int)msg.WParam, (int)msg.LParam);
					if (ke != null && ce.PreviewKeyPress(ke.Value))
						return true;
				}
				if ((int) msg.WParam == VK_ESCAPE)
				{
					// Walks up from the focused element; with no focus or no such ancestor, ??
					// false passes the key on.
					if (WPFTools.FindVisualParent<SmartTextBox>(Keyboard.FocusedElement as DependencyObject)
						?.TryConsumeEscape() ?? false)
						return true;
				}
			}
		}
		return base.PreProcessMessage(ref msg);
	}
}
