/*
 * Hosts tool windows for Visual Studio, each in a ToolWindowPane whose content comes from a
 * controller built by a factory. The abstract base chooses the hosted window during construction.
 * That window is either a Windows Forms control or WPF content wrapped in an ElementHost. The base
 * also reacts to the frame's show, hide and close notifications, keeping a separate hidden flag
 * and last frame state for design mode and for debug mode. The lazy subclass creates the
 * controller on first demand, mirrors its title into the caption and wraps WPF or Forms
 * controllers for hosting. Further generic subclasses fix the factory, the hosting mode or
 * keystroke preview, and most concrete windows just supply a Guid, an icon, a title and a factory.
 */
using VisualGDB;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.VSPackage;

using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Controls;
using Control = System.Windows.Forms.Control;

/// <summary>
/// Implements the frame notification interfaces so the shell reports show, move, size, dock and
/// close events to this pane; every handler returns 0 (S_OK).
/// </summary>
public abstract class ControlToolWindowBase<_ControlClass> : Microsoft.VisualStudio.Shell.ToolWindowPane, Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify, Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify2 where _ControlClass : IVisualGDBToolWindow
{
	/// <summary>
	/// Controller factory method.
	/// </summary>
	protected readonly Func<_ControlClass /* controller */> ControlFactory;
	/// <summary>
	/// When true, the constructor first asks CreateFormsControl for a Windows Forms control before
	/// falling back to WPF content.
	/// </summary>
	private readonly bool _CreateFormsControl;
	/// <summary>
	/// Captured on the constructing thread; the deferred initialization and re-show callbacks in
	/// OnShow are posted to it.
	/// </summary>
	private readonly Dispatcher _Dispatcher;

	/// <summary>
	/// Will be invoked the first time the window is shown to allow for additional initialization
	/// </summary>
	public Action<_ControlClass> PendingInitialization;
	/// <summary>
	/// Either the Forms control from CreateFormsControl or an ElementHost around the WPF content;
	/// it stays null if both factories return null.
	/// </summary>
	private readonly IWin32Window _FormsWindow;
	private Microsoft.VisualStudio.Shell.Interop.IVsDebugger _Debugger;
	/// <summary>
	/// The last notification from OnShow, stored per mode and read back through CurrentState.
	/// </summary>
	private Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW _CurrentState_Debugging;
	private Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW _CurrentState_Design;
	/// <summary>
	/// Both flags start true, so IsHidden reads true until OnToolWindowCreated or a show
	/// notification clears the flag for the current mode.
	/// </summary>
	private bool _ModificationFrameRequested_Debugging = true;
	private bool _ModificationFrameRequested_Design = true;

	public abstract _ControlClass GetControl(bool createControllerIfRequired);
	protected abstract Control CreateFormsControl();
	protected abstract System.Windows.FrameworkElement CreateWpfContent();

	/// <summary>
	/// Runs CreateFormsControl and CreateWpfContent from inside the base constructor, so a derived
	/// constructor body has not yet run when those overrides execute.
	/// </summary>
	protected ControlToolWindowBase(VisualGDBStockIcon icon, string title, Func<_ControlClass /* controller */> factory, bool creatFormsControl) : base(null)
	{
		this.ControlFactory = factory;
		_CreateFormsControl = creatFormsControl;
		// Dispatcher.CurrentDispatcher belongs to whichever thread runs the constructor, so panes
		// should be created on the UI thread for the posted callbacks to run there.
		_Dispatcher = Dispatcher.CurrentDispatcher;
		this.Caption = title;
		this.BitmapResourceID = 300;
		this.BitmapIndex = (int)icon;

		// A Forms result wins; a null result, or creatFormsControl being false, leaves Window null
		// and triggers the WPF path below.
		var formsControl = _CreateFormsControl ? CreateFormsControl() : null;
		if (formsControl != null)
			_FormsWindow = formsControl;

		// Window returns _FormsWindow, so this checks whether the Forms path produced a control.
		if (Window == null)
		{
			var wpfControl = CreateWpfContent();
			if (wpfControl != null)
				_FormsWindow = new System.Windows.Forms.Integration.ElementHost { Child = wpfControl };
		}
	}

	protected override void Initialize()
	{
		base.Initialize();
		// _Debugger stays null before this runs, and _Debugging treats that as design mode.
		_Debugger = (Microsoft.VisualStudio.Shell.Interop.IVsDebugger)GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsShellDebugger));
	}

	public override IWin32Window Window
	{
		get
		{
			return _FormsWindow;
		}
	}

	public override void OnToolWindowCreated()
	{
		base.OnToolWindowCreated();
		// Clears the hidden flag only for the mode that is current when the shell creates the
		// window.
		IsHidden = false;
	}

	/// <summary>
	/// The value depends on the debugger mode when it is read, so it can change when the debugger
	/// starts or stops even if nothing touched the window.
	/// </summary>
	public bool IsHidden
	{
		get
		{
			return _Debugging ? _ModificationFrameRequested_Debugging : _ModificationFrameRequested_Design;
		}

		private set
		{
			if (_Debugging)
				_ModificationFrameRequested_Debugging = value;
			else
				_ModificationFrameRequested_Design = value;
		}
	}

	/// <summary>
	/// Routed by debugger mode like IsHidden. OnShow reads it before overwriting it, so it holds
	/// the previous notification for the current mode.
	/// </summary>
	Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW CurrentState
	{
		get
		{
			return _Debugging ? _CurrentState_Debugging : _CurrentState_Design;
		}

		set
		{
			if (_Debugging)
				_CurrentState_Debugging = value;
			else
				_CurrentState_Design = value;
		}
	}

	/// <summary>
	/// DateTime.MinValue by default, so hide notifications trigger no re-show until
	/// DelayReactivation is called.
	/// </summary>
	DateTime _TabSwichingFreezeTime;

	/// <summary>
	/// Freeze the tab changing for a period of time.
	/// </summary>
	public void DelayReactivation(int milliseconds)
	{
		// For example, DelayReactivation(500) followed 200 ms later by a tab deactivation posts a
		// re-show. A deactivation 600 ms later is left alone.
		_TabSwichingFreezeTime = DateTime.Now.AddMilliseconds(milliseconds);
	}

	/// <summary>
	/// Returns 0 without acting; docking changes do not affect any tracked state.
	/// </summary>
	public int OnDockableChange(int fDockable)
	{
		return 0;
	}

	public int OnMove()
	{
		return 0;
	}

	/// <summary>
	/// Asks the debugger for its mode on each read, so any mode other than design, such as run or
	/// break, counts as debugging.
	/// </summary>
	bool _Debugging
	{
		get
		{
			var debugger = _Debugger;
			if (debugger == null)
				return false;
			// GetMode fills a one-element array rather than returning the value.
			Microsoft.VisualStudio.Shell.Interop.DBGMODE[] dbgMode = new Microsoft.VisualStudio.Shell.Interop.DBGMODE[1];
			debugger.GetMode(dbgMode);
			return (uint)dbgMode[0] != (uint)Microsoft.VisualStudio.Shell.Interop.DBGMODE.DBGMODE_Design;
		}
	}

	public bool IsControlVisible
	{
		get
		{
			// Window holds a Forms control or an ElementHost, which is also a Forms control; the
			// result is false when Window is null or hidden.
			return Window is Control w && w.Visible;
		}
	}

	/// <summary>
	/// Show and tab activation clear the hidden flag and notify the controller. Hide, deactivation
	/// and close notify it as well. In every case the notification is stored as the new
	/// CurrentState before returning 0.
	/// </summary>
	public virtual int OnShow(int fShow)
	{
		switch ((Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW)fShow)
		{
		case Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW.FRAMESHOW_WinShown:
		case Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW.FRAMESHOW_TabActivated:
			IsHidden = false;
			// Passing false means a notification never creates the controller; with no controller
			// yet, PendingInitialization is kept for a later show.
			_ControlClass controller = GetControl(false);
			if (controller != null)
			{
				controller.OnToolWindowVisibilityChanged(true);
				// Exchange takes the delegate and nulls the field atomically, so the
				// initialization runs at most once even if show notifications repeat.
				Action<_ControlClass> method = Interlocked.Exchange(ref PendingInitialization, null);
				if (method != null)
				{
					// The initialization is posted rather than called, so it runs after OnShow
					// returns; an exception in it is logged and does not reach the shell.
					_Dispatcher.BeginInvoke(new Action(() =>
					{
						try
						{
							method(controller);
						}
						catch (Exception ex)
						{
							Diagnostics2.Log.Error(ex, $"failed to initialize {typeof(_ControlClass).Name}");
						}
					}
					));
				}
			}
			break;
		
		case Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW.FRAMESHOW_WinHidden:
		case Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW.FRAMESHOW_TabDeactivated:
		case Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW.FRAMESHOW_WinClosed:
			// The controller is told it became invisible for hide, deactivate and close alike.
			_ControlClass controller1 = GetControl(false);
			controller1?.OnToolWindowVisibilityChanged(false);

			// FRAMESHOW_WinHidden is 0. The window is marked hidden only when this notification is
			// WinHidden and the previous recorded state for the mode was also WinHidden.
			if (fShow == 0 && CurrentState == Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW.FRAMESHOW_WinHidden)
				IsHidden = true;

			// Inside the window set by DelayReactivation, any hide, deactivate or close
			// notification schedules the frame to be shown again.
			if (DateTime.Now < _TabSwichingFreezeTime)
			{
				// ApplicationIdle priority lets the shell finish its current tab switch before
				// Show runs; a failure of Show is ignored.
				_Dispatcher.BeginInvoke(new Action(() =>
				{
					try
					{
						Diagnostics2.Log.Info("Automatically re-activating " + GetType().Name + " tool window...");
						((Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame)Frame).Show();
					}
					catch
					{
					}
				}), DispatcherPriority.ApplicationIdle);
			}
			break;
		}

		// Runs for every notification, including values that match no case above.
		CurrentState = (Microsoft.VisualStudio.Shell.Interop.__FRAMESHOW)fShow;
		return 0;
	}

	public void Hide()
	{
		IsHidden = true;
	}

	public int OnSize()
	{
		return 0;
	}

	public void SetLoadInProgress(bool loading)
	{
		// Unlike the notification handlers, this creates the controller if it does not exist yet.
		GetControl(true).SetLoadInProgressStatus(loading);
	}

	public virtual int OnClose(ref uint pgrfSaveOptions)
	{
		// Marks the current mode as hidden and notifies an existing controller; pgrfSaveOptions is
		// left unchanged.
		IsHidden = true;
		_ControlClass controller = GetControl(false);
		controller?.OnToolWindowClosed();
		return 0;
	}
}

/// <summary>
/// Holds the controller in _Controller, created on the first GetControl(true) call, and builds the
/// pane content from it. When the placeholder path is taken, it holds the placeholder's
/// ContentControl in _ContentControl.
/// </summary>
public class LazyControlToolWindow<_ControlClass> : ControlToolWindowBase<_ControlClass> where _ControlClass : class, IVisualGDBToolWindow
{
	private _ControlClass _Controller;
	private ContentControl _ContentControl;

	public override _ControlClass GetControl(bool createControllerIfRequired)
	{
		// Creation happens once; later calls return the cached controller even when
		// createControllerIfRequired is false.
		if (_Controller == null && createControllerIfRequired)
		{
			_Controller = ControlFactory();
			// A null factory result leaves _Controller null, so a later GetControl(true) calls the
			// factory again.
			if (_Controller != null)
			{
				// Keeps Caption in step with the controller's title from now on.
				_Controller.TitleChanged += controller_CaptionChanged;
				InitializeVisualController(_Controller);

				// Set only when CreateWpfContent used the placeholder. The placeholder is replaced
				// once the control has loaded, either now or from the Loaded handler.
				if (_ContentControl != null)
				{
					if (_ContentControl.IsLoaded)
						_ContentControl.Content = ComposeWindowFromController(_Controller);
					else
						_ContentControl.Loaded += _ContentControl_Loaded;
				}
			}
		}
		return _Controller;
	}

	protected override Control CreateFormsControl()
	{
		// Creates the controller during construction; a controller that is not a Forms control
		// yields null, which sends the base constructor to the WPF path.
		return GetControl(true) as Control;
	}

	protected override System.Windows.FrameworkElement CreateWpfContent()
	{
		var package = VisualGDBPackageCommon.ProvideActiveInstance(true, null);
		// When the host call returns true, the pane shows a placeholder inside a ContentControl
		// instead of the controller's content, and the placeholder can call CloseOtherInstance.
		if(package?.Host?.ExecuteInUIThread(RequestWindowRelocation) == true)
			return _ContentControl = new ContentControl {Content = new ToolWindowPlaceholder(CloseOtherInstance) };

		// The normal path: create the controller now and host it directly.
		return ComposeWindowFromController(GetControl(true));
	}

	void CloseOtherInstance()
	{
		// Throws when no active package instance exists; otherwise every window of the package is
		// closed.
		var package = VisualGDBPackageCommon.ProvideActiveInstance(true, null) ?? throw new Exception("VisualGDB package has not been initialized.");
		package.CloseAllWindows();
	}

	/// <summary>
	/// A WPF element gets the visual settings installed and is used as is. A Forms control is
	/// wrapped in a WindowsFormsHost. Anything else, including null, produces no content.
	/// </summary>
	System.Windows.FrameworkElement ComposeWindowFromController(_ControlClass controller)
	{
		if (controller is System.Windows.FrameworkElement e)
		{
			ExtensionHost.GetVisualSettings().Install(e);
			return e;
		}
		if (controller is Control w)
			return new System.Windows.Forms.Integration.WindowsFormsHost { Child = controller as Control };
		return null;
	}

	private void _ContentControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
	{
		// GetControl(true) returns the controller already created in GetControl, or creates one if
		// the factory had returned null.
		_ContentControl.Content = ComposeWindowFromController(GetControl(true));
		// Unsubscribing makes the replacement happen only on the first Loaded event.
		_ContentControl.Loaded -= _ContentControl_Loaded;
	}

	/// <summary>
	/// Applies fonts and colors only to an AddInToolWindow when a settings provider supplies them;
	/// any exception is swallowed so styling problems do not stop window creation.
	/// </summary>
	private void InitializeVisualController(object o)
	{
		try
		{
			if (o is AddInToolWindow tw && ExtensionHost.ServiceLocator.TryGetSettingsProvider()?.GetFontsAndColors() is FontsAndColorsSource source)
				tw.ApplyVisualSettings(source);
		}
		catch
		{
		}
	}

	protected LazyControlToolWindow(Func<_ControlClass /* controller */> factory, VisualGDBStockIcon icon, string title, bool createFormsControl) : base(icon, title, factory, createFormsControl)
	{
	}

	void controller_CaptionChanged(object sender, TitleChangedEventArgs e)
	{
		// A null argument sets the caption to null.
		Caption = e?.NewTitle;
	}

	/// <summary>
	/// Creates the controller through GetControl(true). At this point _ContentControl is not yet
	/// assigned, so that call does not swap in the placeholder's content.
	/// </summary>
	void RequestWindowRelocation()
	{
		GetControl(true);
	}
}

/// <summary>
/// Builds the controller with its parameterless constructor and asks for the Forms path first.
/// </summary>
public class DefaultControlToolWindow<_ControlClass> : LazyControlToolWindow<_ControlClass> where _ControlClass : ToolWindowBindingBase, new()
{
	public DefaultControlToolWindow(VisualGDBStockIcon icon, string title)
		: base(() => new _ControlClass(), icon, title, true)
	{
	}
}

/// <summary>
/// Passes false for the Forms path, so the controller, which is a WPF element, is always hosted
/// through CreateWpfContent.
/// </summary>
public class FactoryControlToolWindow<_ControlClass> : LazyControlToolWindow<_ControlClass> where _ControlClass : System.Windows.FrameworkElement, IVisualGDBToolWindow
{
	public FactoryControlToolWindow(Func<_ControlClass /* controller */> factory, VisualGDBStockIcon icon, string title) 
		: base(factory, icon, title, false)
	{
	}
}

public partial class PortableToolWindow<_ControlClass> : LazyControlToolWindow<ToolWindowBinding<_ControlClass>> where _ControlClass : GardaTec.IPortableToolWindow
{
	/// <summary>
	/// When false, PreProcessMessage skips the keystroke preview entirely.
	/// </summary>
	private readonly bool _PreviewKeyboard;

	/// <summary>
	/// Returns null when no active package exists or it returns no command set.
	/// </summary>
	protected static GardaTec.IGenericIDEWithGUI GetIde()
	{
		IdeCommandSet commands = VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.EnsureAddInIsInitialized(false);
		if (commands == null)
			return null;
		return commands.GenericIDE;
	}

	/// <summary>
	/// A key-down is offered to a controller that supports keyboard preview. When the key
	/// translates, the preview's answer is returned as is, so a false answer also bypasses base
	/// processing.
	/// </summary>
	protected override bool PreProcessMessage(ref Message m)
	{
		if (_PreviewKeyboard && m.Msg == 0x100) //WM_KEYDOWN
		{
			// False: keystrokes never cause the binding to be created.
			ToolWindowBinding<_ControlClass> binding = GetControl(false);
			if (binding != null && binding.Controller is GardaTec.IPortableToolWindowWithKeyboardPreview preview)
			{
				if (Dravidor.GUI.Portable.Abstractions.PortableKeyboard.Translate_WM_KEYDOWN((int)m.WParam, (int)m.LParam) is PKey key)
					return preview.PreviewKeyPress(key);
			}
		}
		return base.PreProcessMessage(ref m);
	}
}

namespace VisualGDB.VSPackage
{
	/// <summary>
	/// The shell identifies this tool window type by this Guid, so it must stay unique and
	/// unchanged for saved window layouts to keep matching.
	/// </summary>
	[Guid("FF900714-2948-43CE-8D5C-260F0C62CBB7")]
	public class GDBSessionToolWindow : PortableToolWindow<VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl>
	{
		public GDBSessionToolWindow() :
			base(() => new VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl(
				ExtensionHost.Portable.GetHost(),
				GetIde(),
				ExtensionHost.GetVisualSettings().ThemingEngine.CommonColors),
				VisualGDBStockIcon.Debug, "GDB Session", true)
		{

		}
	}

	[Guid("3578D684-2529-43DB-8E3A-E1A3B76271DF")]
	public class ProgramConsoleToolWindow : DefaultControlToolWindow<ConsoleToolControl>
	{
		public ProgramConsoleToolWindow() :
			base(VisualGDBStockIcon.Console, "VisualGDB Program Console")
		{

		}
	}

	[Guid("3C472F55-0DF3-4AF0-96C9-5073F2FC142F")]
	public class VirtualGDBOutputToolWindow : DefaultControlToolWindow<ConsoleToolControl>
	{
		public VirtualGDBOutputToolWindow() :
			base(VisualGDBStockIcon.Console, "Inline GDB Output")
		{
		}
	}

	[System.Runtime.InteropServices.Guid("E02D40AC-F8F2-4C79-9B7F-2102C41F8388")]
	public class CombinedConsoleToolWindow : PortableToolWindow<VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl>
	{
		public CombinedConsoleToolWindow() :
			base(() => new VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl(
				ExtensionHost.Portable.GetHost(),
				GetIde().IDE.GetOutputManager()),
				VisualGDBStockIcon.Console, "VisualGDB Output", false)
		{

		}
	}

	[Guid("A3D787D9-1E94-48F1-A569-ADBFDAABA0F4")]
	public class SSHChannelToolWindow : DefaultControlToolWindow<SSHChannelToolControl>
	{
		public SSHChannelToolWindow() :
			base(VisualGDBStockIcon.Console, "SSH Console")
		{

		}
	}

	[Guid("9CD631AA-39A8-4DF6-9DC1-A328CF9ED88B")]
	public class GDBServerConsoleToolWindow : DefaultControlToolWindow<ConsoleToolControl>
	{
		public GDBServerConsoleToolWindow() :
			base(VisualGDBStockIcon.Console, "GDBServer Console")
		{
		}
	}

	[Guid("F8DF89F6-1517-4CEE-A6D6-3922C39F3D74")]
	public class DiagnosticsToolWindow : FactoryControlToolWindow<DiagnosticsToolControl>
	{
		public DiagnosticsToolWindow() :
			base(() => new DiagnosticsToolControl(), VisualGDBStockIcon.Debug, "VisualGDB diagnostics")
		{
		}
	}

	[Guid("880975F6-37C4-429A-B133-94530441F944")]
	public class FindSymbolResultsToolWindow : PortableToolWindow<GardaTec.Search.SymbolResultsToolWindow.ModelImpl>
	{
		public FindSymbolResultsToolWindow() :
			base(DoCreateWindow, VisualGDBStockIcon.Search, "Find Symbol Results [Clang]", true)
		{
		}

		/// <summary>
		/// Returns null when the package, its command set or the language service is missing,
		/// leaving the controller unset until a later GetControl(true) retries.
		/// </summary>
		static GardaTec.Search.SymbolResultsToolWindow.ModelImpl DoCreateWindow()
		{
			var package = VisualGDBPackageCommon.ProvideActiveInstance(true, null);
			var iml = package?.EnsureAddInIsInitialized(false);
			var gcl = package?.GetCppLanguageServiceInstance();
			if (iml == null || gcl == null)
				return null;
			return new GardaTec.Search.SymbolResultsToolWindow.ModelImpl(iml.GenericIDE, ExtensionHost.Portable.GetHost(), gcl.SymbolOperationHostAdapter);
		}
	}

	[System.Runtime.InteropServices.Guid("D5BCD916-7D2A-46A1-8AB7-D492467DC39C")]
	public class CppEngineStatusToolWindow : FactoryControlToolWindow<ClangIntellISenseDiagnosticsToolControl>
	{
		public CppEngineStatusToolWindow() :
			base(() => new ClangIntellISenseDiagnosticsToolControl(RemoteCommandSource.IDE_Singleton), VisualGDBStockIcon.Debug, "Clang IntelliSense Diagnostics Console")
		{

		}
	}

	[Guid("94B2CD1A-16A0-4A14-A062-ED37676338A7")]
	public class AdvancedMemoryToolWindow : FactoryControlToolWindow<AlviVia.AdvancedMemoryToolControl>
	{
		const string TextPrefix = "Memory";
		/// <summary>
		/// Frame property id whose value, when it is a uint, is used as this window's instance
		/// index.
		/// </summary>
		const int InstanceNumberProperty = -5004;

		public AdvancedMemoryToolWindow() :
			base(() => new AlviVia.AdvancedMemoryToolControl(RemoteCommandSource.IDE_Singleton), VisualGDBStockIcon.Memory, TextPrefix)
		{

		}

		/// <summary>
		/// Set only after the frame returns a uint instance, so the query repeats on each show
		/// until it succeeds.
		/// </summary>
		bool _InstanceQueried;

		/// <summary>
		/// On the first successful query the caption and memory accessor follow the frame's
		/// instance number. Any exception is swallowed so the base handling still runs.
		/// </summary>
		public override int OnShow(int fShow)
		{
			try
			{
				if (!_InstanceQueried)
				{
					((Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame)Frame).GetProperty(InstanceNumberProperty, out var instance);
					if (instance is uint id)
					{
						// The caption is one-based: instance 0 becomes "Memory 1" and instance 2
						// becomes "Memory 3".
						Caption = TextPrefix + " " + (id + 1);
						_InstanceQueried = true;
						// Creates the controller if needed and attaches an accessor for this
						// instance index, unless the controller already has one; the accessor
						// argument may be null when no target connection exists.
						if (!GetControl(true).HasAccessor)
							GetControl(true).AttachMemoryAccessor((int)id, ExtensionHost.ServiceLocator.TryGetAddIn()?.GetTargetService()?.Connection?.GetDataAccessor());
					}
				}
			}
			catch
			{
			}
			// Runs whether or not the query succeeded, so the visibility tracking in the base
			// class is never skipped.
			return base.OnShow(fShow);
		}
	}

	[Guid("BDEF7319-086F-422E-A187-51B477276E17")]
	public class PreprocessorLensToolWindow : DefaultControlToolWindow<PreprocessorLensBinding>
	{
		public PreprocessorLensToolWindow() :
			base(VisualGDBStockIcon.Preprocessor, "Preprocessor Lens")
		{

		}
	}

}

/// <summary>
/// A WPF-hosted window that offers each key-down first to the controller's keystroke preview and
/// then lets a focused text box handle Escape.
/// </summary>
public class KeyboardPreviewToolWindow<_ControlClass> : FactoryControlToolWindow<_ControlClass> where _ControlClass : System.Windows.FrameworkElement, IVisualGDBRoundCornerToolWindow
{
	public KeyboardPreviewToolWindow(Func<_ControlClass /* controller */> factory, VisualGDBStockIcon icon, string title)
		: base(factory, icon, title)
	{
	}

	/// <summary>
	/// A key is consumed (true) only when the preview accepts it or an enclosing text box consumes
	/// Escape; everything else, including a preview that declines, goes on to base processing.
	/// </summary>
	protected override bool PreProcessMessage(ref System.Windows.Forms.Message m)
	{
		if (m.Msg == 0x100) //WM_KEYDOWN
		{
			// False: without an existing controller, keystrokes pass straight to the base.
			_ControlClass controller = GetControl(false);
			if (controller != null)
			{
				if (controller is GardaTec.IToolWindowWithKeyboardPreview preview)
				{
					if (Dravidor.GUI.Portable.Abstractions.PortableKeyboard.Translate_WM_KEYDOWN((int)m.WParam, (int)m.LParam) is PKey key)
					{
						if (preview.PreviewKeyPress(key))
							return true;
					}
				}

				// Checked even when the controller has no keystroke preview, and also after a
				// preview declined the key.
				if (m.WParam == (IntPtr)27) //VK_ESCAPE
				{
					var parent = System.Windows.Input.Keyboard.FocusedElement as System.Windows.DependencyObject;
					// Searches upward from the keyboard-focused element; a null focus or no
					// enclosing text box yields null, and the key is not consumed.
					var textBox = Dravidor.GUI.WPF.WPFTools.FindVisualParent<Dravidor.GUI.Portable.SmartTextEditors.SmartTextBox>(parent);
					if (textBox?.TryConsumeEscape() == true)
						return true;
				}
			}
		}
		return base.PreProcessMessage(ref m);
	}
	
}

namespace VisualGDB.VSPackage
{
	[Guid("0A5939C4-2215-493F-815D-DD3AD6DD4669")]
	public class LogCatToolWindow : DefaultControlToolWindow<LogCatWindowBinding>
	{
		public LogCatToolWindow() :
			base(VisualGDBStockIcon.LogCat, "LogCat")
		{

		}
	}

	[Guid("B3375F6F-B117-40B4-828B-369B289F2CCD")]
	public class AndroidFileManagerToolWindow : DefaultControlToolWindow<AndroidFilesWindowBinding>
	{
		public AndroidFileManagerToolWindow() :
			base(VisualGDBStockIcon.FileManager, "File Manager")
		{

		}
	}

	[Guid("C90B62F4-04C4-4828-BBBB-751FDD5ABCFE")]
	public class EmbeddedRegistersToolWindow : PortableToolWindow<VisualGDB.GUI.Portable.Embedded.PeripheralRegisters.HardwareRegistersToolControl.ControllerImpl>
	{
		/// <summary>
		/// The controller receives GetIde(), which is null when no package or command set is
		/// available.
		/// </summary>
		public EmbeddedRegistersToolWindow() :
			base(() => new VisualGDB.GUI.Portable.Embedded.PeripheralRegisters.HardwareRegistersToolControl.ControllerImpl(
				ExtensionHost.Portable.GetHost(),
				GetIde()),
				VisualGDBStockIcon.Registers, "Hardware Registers", false)
		{

		}
	}

	[Guid("C043A459-3151-4981-ACEF-BD3C942B71B2")]
	public class RawTerminalToolWindow : PortableToolWindow<GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl>
	{
		public RawTerminalToolWindow() :
			base(DoCreateWindow, VisualGDBStockIcon.Terminal, "Smart Terminal", true)
		{
		}

		/// <summary>
		/// A named static factory is used in place of a lambda; GetIde() may pass null to the
		/// model.
		/// </summary>
		static GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl DoCreateWindow()
		{
			return new GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl(
				ExtensionHost.Portable.GetHost(),
				GetIde());
		}
	}

	[Guid("5A083B6B-1D10-4EBB-BF56-E30FBC2593CF")]
	public class MemoryExplorerToolWindow : FactoryControlToolWindow<MemoryExplorerToolControl>
	{
		public MemoryExplorerToolWindow() :
			base(() => new MemoryExplorerToolControl(RemoteCommandSource.IDE_Singleton), VisualGDBStockIcon.Memory, "Embedded Memory Explorer")
		{

		}
	}

	[Guid("7D4A5C7B-2258-43BE-8984-DA9C301D6A70")]
	public class ProfilerToolWindow : DefaultControlToolWindow<ProfilerWindowBinding>
	{
		public ProfilerToolWindow() :
			base(VisualGDBStockIcon.Profiler, "Live Profiling")
		{

		}
	}

	/// <summary>
	/// Uses KeyboardPreviewToolWindow, so the controller sees key-downs first and a focused text
	/// box can consume Escape.
	/// </summary>
	[System.Runtime.InteropServices.Guid("1CA61259-D8E4-4727-8051-9D93A9A144B6")]
	public class RealTimeWatchToolWindow : KeyboardPreviewToolWindow<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RealTimeWatchToolControl>
	{
		public RealTimeWatchToolWindow() :
			base(() => new VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RealTimeWatchToolControl(), VisualGDBStockIcon.RealTimeWatch, "Real-time watch")
		{

		}
	}

	[Guid("9A7C72E4-573B-4039-9473-E09CA6E9174B")]
	public class EmbeddedIntegrationTestToolWindow : FactoryControlToolWindow<VisualGDB.WPF.IntegrationTests.IntegrationTestStatusToolControl>
	{
		public EmbeddedIntegrationTestToolWindow() :
			base(() => new VisualGDB.WPF.IntegrationTests.IntegrationTestStatusToolControl(), VisualGDBStockIcon.Testing, "Integration Tests")
		{

		}
	}

	[Guid("1DE905C4-AD05-4731-9FA6-BEA5836E8AF9")]
	public class ChronometerToolWindow : FactoryControlToolWindow<ChronometerToolControl>
	{
		public ChronometerToolWindow() :
			base(() => new ChronometerToolControl(), VisualGDBStockIcon.Testing, "Chronometer")
		{

		}
	}

	[Guid("496D1B35-6384-463F-9239-4AB3186558DC")]
	public class CodeCoverageToolWindow : FactoryControlToolWindow<CoverageReportsToolControl>
	{
		public CodeCoverageToolWindow() :
			base(() => new CoverageReportsToolControl(), VisualGDBStockIcon.Tracing, "Code Coverage (VisualGDB)")
		{

		}
	}

	[Guid("24FC7027-F2BC-4602-803C-5D6B4BEC69E0")]
	public class LiveTracingToolWindow : FactoryControlToolWindow<LiveTracingToolControl>
	{
		public LiveTracingToolWindow() :
			base(() => new LiveTracingToolControl(), VisualGDBStockIcon.Tracing, "Live Tracing")
		{

		}
	}

	[Guid("905236A9-3ED5-40F8-9509-CE88D2812A49")]
	public class CMakeDebuggerToolWindow : FactoryControlToolWindow<CMakeDebugToolControl>
	{
		public CMakeDebuggerToolWindow() :
			base(() => new CMakeDebugToolControl(), VisualGDBStockIcon.Debug, "CMake Debug")
		{

		}
	}

	[Guid("21DB1300-DAE0-4333-8527-DEF94A6045B3")]
	public class XSCTSessionToolWindow : PortableToolWindow<VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl>
	{
		public XSCTSessionToolWindow() :
			base(() => new VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl(
				ExtensionHost.Portable.GetHost()),
				VisualGDBStockIcon.Debug, "XSCT Session", false)
		{

		}
	}

	/// <summary>
	/// Gets the same keystroke preview and Escape handling as the other KeyboardPreviewToolWindow
	/// panes.
	/// </summary>
	[Guid("D0D3CE1A-A9DB-4161-A4D7-F06133E7C315")]
	public class PIODebuggerToolWindow : KeyboardPreviewToolWindow<VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerToolControl>
	{
		public PIODebuggerToolWindow() :
			base(() => new VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerToolControl(), VisualGDBStockIcon.Watch, "PIO Debugger")
		{

		}
	}

	[Guid("3CFDC66F-5F6C-4AC2-A2A2-5DEB198419CE")]
	public class ProfilingReportsToolWindow : FactoryControlToolWindow<ProjectReportsToolControl>
	{
		public ProfilingReportsToolWindow() :
			base(() => new ProjectReportsToolControl(), VisualGDBStockIcon.Profiler, "Profiling/Tracing Reports")
		{

		}
	}

	[Guid("8AA01D7B-D19C-4F31-BA38-1B41234A4D0F")]
	public class VisualWatchToolWindow : FactoryControlToolWindow<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchToolControl>
	{
		public VisualWatchToolWindow() :
			base(() => new VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchToolControl(), VisualGDBStockIcon.Watch, "Visual Watch")
		{

		}
	}

	[Guid("B7A016C8-FD9D-4AAB-863A-8661F7949D0F")]
	public class LiveWatchToolWindow : FactoryControlToolWindow<VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl>
	{
		public LiveWatchToolWindow() :
			base(() => new VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl(), VisualGDBStockIcon.Watch, "Live Watch")
		{

		}
	}


	/// <summary>
	/// The build log also goes through KeyboardPreviewToolWindow, so its keystroke preview runs
	/// before the shell processes a key.
	/// </summary>
	[Guid("AAF9A080-5561-4A59-B5F6-F0E0344526F4")]
	public class AdvancedBuildLogToolWindow : KeyboardPreviewToolWindow<AdvancedBuildLogToolControl>
	{
		public AdvancedBuildLogToolWindow() :
			base(() => new AdvancedBuildLogToolControl(), VisualGDBStockIcon.Build, "VisualGDB Build")
		{

		}
	}
}
