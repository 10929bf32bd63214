/*
 * Provides the options-page and tool-window plumbing for the package inside Visual Studio. An
 * options page reflects over the public instance fields of a settings struct, optionally
 * flattening nested structs, and exposes them as property descriptors through a custom type
 * description provider so the options grid can edit them. Tool window panes build their control
 * lazily and wrap WPF or WinForms controls as frame content. They track show and hide events
 * separately for design mode and debugging to decide auto-activation, and can pass key presses to
 * the control before the shell handles them. The concrete window classes at the end only choose a
 * control factory, icon category and caption.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using Dravidor.GUI.WPF;

using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Commands;
using Dravidor.GUI.Portable.SmartTextEditors;
using System.Windows.Input;
using Microsoft.VisualStudio.OLE.Interop;
using System.Windows.Threading;

using CppEngine.Statements;
using CppProjectEngine.Interfaces;
using VisualGDB.VSPackage;
using VisualGDB.Add_In.Tool_Windows.WPF;
using GardaTec;
using GardaTec.Computing;
using GardaTec.Debugging;
using GardaTec.Terminal.LowLevel;
using AlviVia;
using VisualGDB.GUI.Portable.Embedded.PeripheralRegisters;
using VisualGDB.GUI.Portable.ToolWindows;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.WPF.IntegrationTests;
using VisualGDB.VSPackageEmbedding;
using GardaTec.Search;

public abstract partial class ReflectionSettingsPage : DialogPage
{
	/// <summary>
	/// Set after the first reflection pass so the provider is added at most once per page; stays
	/// false when ReflectableSettings is null, so the next access tries again.
	/// </summary>
	bool _PropertiesRegistered;

	protected abstract IReflectableSettings ReflectableSettings { get; }
	protected abstract bool FlattenNestedSettings { get; }
	protected abstract FieldInfo SettingsField { get; }

	/// <summary>
	/// Returns the page itself rather than the settings object, so property queries on it go
	/// through the provider added on first access; returns null while no settings object is
	/// available.
	/// </summary>
	public override object AutomationObject
	{
		get
		{
			if (!_PropertiesRegistered)
			{
				IReflectableSettings settings = ReflectableSettings;
				if (settings == null)
					return null;

				object defaultSettings = settings.GetDefaultSettings();
				FieldInfo settingsField = SettingsField;
				List<PropertyDescriptor> properties = new List<PropertyDescriptor>();

				// GetFields with no flags yields public fields only; static fields and any the
				// settings object asks to skip are left out.
				foreach (FieldInfo field in settingsField.FieldType.GetFields())
				{
					if (field.IsStatic || settings.ShouldSkipReflectingField(field))
						continue;

					Type fieldType = field.FieldType;
					// Primitive fields such as int or bool are value types from the core library,
					// so they are not treated as nested; only non-enum structs from the settings
					// type's assembly or the StatementFormattingSettings assembly are.
					bool isNestedStructure = fieldType.IsValueType && !fieldType.IsEnum &&
						(fieldType.Assembly == settingsField.FieldType.Assembly || fieldType.Assembly == typeof(StatementFormattingSettings).Assembly);

					if (FlattenNestedSettings && isNestedStructure)
					{
						foreach (FieldInfo nestedField in fieldType.GetFields())
						{
							if (nestedField.IsStatic || settings.ShouldSkipReflectingField(nestedField))
								continue;

							try
							{
								// A flattened field gets the path [settingsField, field] plus the
								// containing field, while a top-level field below gets
								// [settingsField] and null.
								ReflectedPropertyDescriptor nestedDescriptor = ReflectedPropertyDescriptor.Create(this, nestedField, settings, new[] { settingsField, field }, field, defaultSettings);
								if (nestedDescriptor != null)
									properties.Add(nestedDescriptor);
							}
							catch (Exception ex)
							{
								// One failing nested field is reported and the rest are still
								// listed; the top-level branch below has no such guard.
								ErrorReporter.ReportException(ex);
							}
						}
					}
					else
					{
						ReflectedPropertyDescriptor descriptor = ReflectedPropertyDescriptor.Create(this, field, settings, new[] { settingsField }, null, defaultSettings);
						if (descriptor != null)
							properties.Add(descriptor);
					}
				}

				// With no descriptors no provider is added, but the flag below is still set, so
				// the page keeps its default properties from then on.
				if (properties.Count > 0)
					TypeDescriptor.AddProvider(new ReflectedPropertyProvider(properties), this);

				_PropertiesRegistered = true;
			}

			return this;
		}
	}

	public override void SaveSettingsToStorage()
	{
		// Saving goes straight to the settings object and does nothing while it is null.
		ReflectableSettings?.Save();
	}

	public override void LoadSettingsFromStorage()
	{
	}

	/// <summary>
	/// Keeps the page's default type description for everything except properties, which are
	/// replaced by the reflected list.
	/// </summary>
	class ReflectedPropertyProvider : TypeDescriptionProvider
	{
		readonly List<PropertyDescriptor> _Properties;

		public ReflectedPropertyProvider(List<PropertyDescriptor> properties)
		{
			_Properties = properties;
		}

		public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
		{
			return new ReflectedTypeDescriptor(base.GetTypeDescriptor(objectType, instance), _Properties);
		}

		class ReflectedTypeDescriptor : CustomTypeDescriptor
		{
			readonly List<PropertyDescriptor> _Properties;

			public ReflectedTypeDescriptor(ICustomTypeDescriptor parent, List<PropertyDescriptor> properties)
				: base(parent)
			{
				_Properties = properties;
			}

			public override PropertyDescriptorCollection GetProperties()
			{
				return new PropertyDescriptorCollection(_Properties.ToArray());
			}

			/// <summary>
			/// Attribute filters are ignored, so every reflected descriptor is returned whatever
			/// attributes are requested.
			/// </summary>
			public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
			{
				return GetProperties();
			}
		}
	}

	partial class ReflectedPropertyDescriptor : PropertyDescriptor
	{
		ReflectionSettingsPage _Page;
		FieldInfo _Field;
		object _Settings;
		/// <summary>
		/// Fields leading from the page's settings field to the container of _Field, as passed to
		/// Create.
		/// </summary>
		FieldInfo[] _Path;
		/// <summary>
		/// Value captured when the page was reflected; compared in ShouldSerializeValue.
		/// </summary>
		object _DefaultValue;
		readonly ToolWindowSettingsConverter _SettingsConverter;
		readonly EnumTypeConverter _EnumConverter;

		public override TypeConverter Converter
		{
			get
			{
				// Enum fields use EnumTypeConverter only when it reports itself applicable; every
				// other case falls back to the default converter for the field type.
				return _EnumConverter ?? base.Converter;
			}
		}

		/// <summary>
		/// Private, so descriptors come only from Create, whose result can be null and is checked
		/// by the caller.
		/// </summary>
		ReflectedPropertyDescriptor(ReflectionSettingsPage page, FieldInfo field, object settings, FieldInfo[] path, string name, Attribute[] attributes, object defaultValue, ToolWindowSettingsConverter settingsConverter)
			: base(name, attributes)
		{
			_Page = page;
			_Field = field;
			_Settings = settings;
			_Path = path;
			_DefaultValue = defaultValue;
			_SettingsConverter = settingsConverter;

			if (field.FieldType.IsEnum)
			{
				EnumTypeConverter converter = new EnumTypeConverter(field.FieldType);
				if (converter.IsApplicable)
					_EnumConverter = converter;
			}
		}

		/// <summary>
		/// Resetting is not offered: this returns false and ResetValue does nothing.
		/// </summary>
		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override Type ComponentType
		{
			get
			{
				return _Page.GetType();
			}
		}

		public override bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public override Type PropertyType
		{
			get
			{
				return _Field.FieldType;
			}
		}

		public override void ResetValue(object component)
		{
		}

		/// <summary>
		/// Serialized whenever the value differs from the captured default, or when either is null.
		/// Example: default 4 and current 4 gives false, current 8 gives true; Equals compares
		/// boxed values by value.
		/// </summary>
		public override bool ShouldSerializeValue(object component)
		{
			object value = GetValue(component);
			if (value == null || _DefaultValue == null)
				return true;

			return !value.Equals(_DefaultValue);
		}
	}
}

/// <summary>
/// Hosts an IToolControl in a tool window pane and reacts to frame notifications; subclasses decide
/// how the control is created and wrapped.
/// </summary>
public abstract class ControlToolWindowBase<ControlClass> : ToolWindowPane, IVsWindowFrameNotify, IVsWindowFrameNotify2 where ControlClass : IToolControl
{
	public abstract ControlClass GetOrCreateControl(bool create);
	protected abstract Control GetWinFormsControl();
	protected abstract FrameworkElement CreateFrameElement();

	protected readonly Func<ControlClass> createControl;
	/// <summary>
	/// One auto-activation flag for design mode and one for any debugger mode, both starting true;
	/// AutoActivate picks between them through _IgnoreRunStatus.
	/// </summary>
	bool _IgnorePropertyChanges = true, _IgnorePropertyChanges_RUNMODE = true;
	readonly bool _ArtificialFocusing;
	readonly Dispatcher _UIThread;
	readonly IWin32Window _OwnerControl;
	/// <summary>
	/// One-shot callback run on the next show once a control exists; OnShow takes it out
	/// atomically, so it runs at most once.
	/// </summary>
	public System.Action<ControlClass> PendingInitialization;

	protected ControlToolWindowBase(ToolWindowCategory icon, string title, Func<ControlClass> construct, bool artificialFocusing)
		: base(null)
	{
		createControl = construct;
		_ArtificialFocusing = artificialFocusing;
		// Captures the constructing thread's dispatcher; deferred initialization and visibility
		// restores are posted to it.
		_UIThread = Dispatcher.CurrentDispatcher;
		this.Caption = title;
		base.BitmapResourceID = 300;
		base.BitmapIndex = (int)icon;
		// Runs inside the base constructor, so CreateFrameElement can rely on createControl set
		// above but not on subclass constructor bodies.
		if (Window == null)
		{
			FrameworkElement element = CreateFrameElement();
			if (element != null)
				Content = element;
		}
	}

	protected override void Initialize()
	{
		base.Initialize();
		// Until this runs, _Debugger is null and _IgnoreRunStatus reports design mode.
		_Debugger = (IVsDebugger)GetService(typeof(SVsShellDebugger));
	}

	public override IWin32Window Window => _OwnerControl;
	public override void OnToolWindowCreated()
	{
		base.OnToolWindowCreated();
		// A freshly created window starts with auto-activation off for the current mode.
		AutoActivate = false;
	}

	public bool AutoActivate
	{
		// Reads the flag of the current mode; e.g. setting it false while debugging leaves the
		// design-mode flag untouched.
		get { return _IgnoreRunStatus ? _IgnorePropertyChanges_RUNMODE : _IgnorePropertyChanges; }
		private set
		{
			if (_IgnoreRunStatus)
				_IgnorePropertyChanges_RUNMODE = value;
			else
				_IgnorePropertyChanges = value;
		}
	}

	/// <summary>
	/// Last frame event, also kept per mode and starting as WinHidden in both.
	/// </summary>
	__FRAMESHOW LastFrameEvent
	{
		get
		{
			if (_IgnoreRunStatus)
				return _LastFrameEvent_RUNMODE;
			else
				return _LastFrameEvent;
		}
		set
		{
			if (_IgnoreRunStatus)
				_LastFrameEvent_RUNMODE = value;
			else
				_LastFrameEvent = value;
		}
	}


	DateTime _RestoreVisibilityIfNeededUntil;


	/// <summary>
	/// Opens a time window in which a hide or close re-shows the frame; e.g. DelayReactivate(2000)
	/// then a hide 500 ms later posts TryRestoreVisibility at idle priority.
	/// </summary>
	public void DelayReactivate(int delay)
	{
		_RestoreVisibilityIfNeededUntil = DateTime.Now.AddMilliseconds(delay);
	}


	public virtual int OnShow(int fShow)
	{
		__FRAMESHOW eventType = (__FRAMESHOW)fShow;

	
		switch (eventType)
		{
			case __FRAMESHOW.FRAMESHOW_WinShown:
			case __FRAMESHOW.FRAMESHOW_TabActivated:
				{
					AutoActivate = false;

					// Passing false means showing the window never builds the control; only an
					// existing one is notified.
					ControlClass ctrl = GetOrCreateControl(false);
					if (ctrl != null)
					{
						ctrl.OnToolWindowVisibilityChanged(true);
						// Exchange reads and clears the callback in one step, so two shows cannot
						// both run it.
						Action<ControlClass> onInit = System.Threading.Interlocked.Exchange(ref PendingInitialization, null);
						if (onInit != null)
						{
							//Give a chance for the window to paint itself and discard all initialization exceptions
							_UIThread.BeginInvoke(new System.Action(() =>
							{
								try
								{
									onInit(ctrl);
								}
								catch (Exception ex)
								{
									Diagnostics2.Log.Error(ex, "failed to initialize " + typeof(ControlClass).Name);
								}
							}));
						}
					}
					break;
				}

			case __FRAMESHOW.FRAMESHOW_WinHidden:
			case __FRAMESHOW.FRAMESHOW_TabDeactivated:
			case __FRAMESHOW.FRAMESHOW_WinClosed:
				// Hidden, deactivated or closed: only an existing control is told it is no longer
				// visible.
				ControlClass deactivatedControl = GetOrCreateControl(false);
					if (deactivatedControl != null)
						deactivatedControl.OnToolWindowVisibilityChanged(false);

				// Auto-activation comes back on only for a raw value of 0 arriving right after a
				// recorded WinHidden in the same mode.
				if (fShow == 0 && LastFrameEvent == __FRAMESHOW.FRAMESHOW_WinHidden)
					AutoActivate = true;

				if (DateTime.Now < _RestoreVisibilityIfNeededUntil)
					_UIThread.BeginInvoke(new Action(TryRestoreVisibility), DispatcherPriority.ApplicationIdle);

				break;
		}

		// Recorded after handling, so the check above sees the previous event, and stored in the
		// current mode's slot.
		LastFrameEvent = (__FRAMESHOW)fShow;
		return 0;
	}

	/// <summary>
	/// Any failure while re-showing the frame is swallowed.
	/// </summary>
	void TryRestoreVisibility()
	{
		try
		{
			Diagnostics2.Log.Info("Automatically re-activating " + GetType().Name + " tool window...");
			((IVsWindowFrame)Frame).Show();
		}
		catch { }
	}



	public void EnableAutoActivation()
	{
		AutoActivate = true;
	}

	public int OnSize()
	{
		return 0;
	}

	public void SetLoadInProgress(bool isInProgress)
	{
		// Unlike OnShow and OnClose, this creates the control if needed.
		GetOrCreateControl(true).SetLoadInProgressStatus(isInProgress);
	}


	public virtual int OnClose(ref uint pgrfSaveOptions)
	{
		// Closing turns auto-activation back on for the current mode even when no control exists.
		AutoActivate = true;
		ControlClass ctrl = GetOrCreateControl(false);
		if (ctrl == null)
			return 0;

		ctrl.OnToolWindowClosed();
		return 0;
	}

	IVsDebugger _Debugger;
	__FRAMESHOW _LastFrameEvent = __FRAMESHOW.FRAMESHOW_WinHidden;
	__FRAMESHOW _LastFrameEvent_RUNMODE = __FRAMESHOW.FRAMESHOW_WinHidden;

	public int OnDockableChange(int fDockable)
	{
		return 0;
	}

	public int OnMove()
	{
		return 0;
	}

	/// <summary>
	/// True whenever the debugger reports any mode other than design, such as run or break; false
	/// while no debugger service is available.
	/// </summary>
	bool _IgnoreRunStatus
	{
		get
		{
			if (_Debugger == null)
				return false;
			DBGMODE[] mode = new DBGMODE[1];
			_Debugger.GetMode(mode);
			return mode[0] != DBGMODE.DBGMODE_Design;
		}
	}


	/// <summary>
	/// Uses the WinForms window's visibility when one exists, otherwise the WPF content's; false
	/// when neither is available.
	/// </summary>
	public bool IsVisible
	{
		get
		{
			Control wfc = Window as Control;
			if (wfc != null)
				return wfc.Visible;

			UIElement ui = Content as UIElement;
			return ui != null && ui.IsVisible;

		}
	}
}

/// <summary>
/// Creates the control on the first GetOrCreateControl(true); a null from the factory is not
/// stored, so the next call tries again.
/// </summary>
public class LazyControlToolWindow<ControlClass> : ControlToolWindowBase<ControlClass> where ControlClass : class, IToolControl
{
	ControlClass _ControlInstance;
	System.Windows.Controls.ContentControl _WPFPlaceholder;

	public override ControlClass GetOrCreateControl(bool create)
	{
		// With create false the current instance, possibly null, is returned unchanged.
		if (_ControlInstance == null && create)
		{
			_ControlInstance = createControl();
			if (_ControlInstance != null)
			{
				_ControlInstance.TitleChanged += _ControlInstance_TitleChanged;
				ApplyCurrentGraphSettingsToControl(_ControlInstance);
				// If a placeholder is showing, the real control replaces it now when loaded,
				// otherwise on its Loaded event.
				if (_WPFPlaceholder != null)
				{
					if (_WPFPlaceholder.IsLoaded)
						_WPFPlaceholder.Content = MakeWPFControl(_ControlInstance);
					else
						_WPFPlaceholder.Loaded += _WPFPlaceholder_Loaded;
				}

			}
		}
	

		return _ControlInstance;
	}

	protected override Control GetWinFormsControl()
	{
		return GetOrCreateControl(true) as Control;
	}

	protected override FrameworkElement CreateFrameElement()
	{
		// When the host accepts deferred creation, a placeholder is returned and the control is
		// built later by the deferred callback; otherwise it is built at once. The placeholder's
		// action closes all windows and throws if no package instance is active.
		if (VisualGDBPackageCommon.ProvideActiveInstance(true)?.Host?.DeferUntilReady(() => GetOrCreateControl(true)) == true)
			return (_WPFPlaceholder = new System.Windows.Controls.ContentControl() { Content = new ToolWindowPlaceholder(() => (VisualGDBPackageCommon.ProvideActiveInstance(true) ?? throw new Exception("VisualGDB package has not been initialized.")).CloseAllWindows()) });
		else
			return MakeWPFControl(GetOrCreateControl(true));
	}

	/// <summary>
	/// WPF elements get theming and are used directly, WinForms controls are wrapped in a
	/// WindowsFormsHost, and anything else yields null.
	/// </summary>
	private FrameworkElement MakeWPFControl(ControlClass controlInstance)
	{
		FrameworkElement element = controlInstance as FrameworkElement;
		if (element != null)
		{
			PackageServices.GetThemingEngine().Install(element);
			return element;
		}
		else if (controlInstance is Control)
			return new System.Windows.Forms.Integration.WindowsFormsHost()
			{
				Child = (controlInstance as Control)
			};
		else
			return null;
	}

	private void _WPFPlaceholder_Loaded(object sender, System.Windows.RoutedEventArgs e)
	{
		_WPFPlaceholder.Content = MakeWPFControl(GetOrCreateControl(true));
		// Unsubscribes after the first load so a later reload does not rebuild the content.
		_WPFPlaceholder.Loaded -= _WPFPlaceholder_Loaded;
	}

	/// <summary>
	/// Passes graph visual settings to controls that accept them; any failure is ignored so control
	/// creation still completes.
	/// </summary>
	void ApplyCurrentGraphSettingsToControl(object control)
	{
		try
		{
			IVisualSettingsReceiver cast = control as IVisualSettingsReceiver;
			if (cast != null)
			{
				VisualSettings settings = PackageServices.Host.EnsureIDEActionExecutorIsInitialized()?.GetGraphVisualSettings();
				if (settings != null)
					cast.ApplyVisualSettings(settings);
			}
		}
		catch
		{ }
	}

	private void _ControlInstance_TitleChanged(object sender, TitleChangedEventArgs e)
	{
		// The caption follows the control's title; null event args set a null caption.
		Caption = e?.NewTitle;
	}

	protected LazyControlToolWindow(Func<ControlClass> creator, ToolWindowCategory icon, string name, bool artificialFocusing) : base(icon, name, creator, artificialFocusing)
	{

	}
}

public class DefaultControlToolWindow<ControlClass> : LazyControlToolWindow<ControlClass> where ControlClass : class, IDefaultToolControl, new()
{
	/// <summary>
	/// Builds the control through its parameterless constructor and passes true for
	/// artificialFocusing.
	/// </summary>
	public DefaultControlToolWindow(ToolWindowCategory icon, string name)
		: base(Activator.CreateInstance<ControlClass>, icon, name, true)
	{

	}

}

public class FrameworkControlToolWindow<ControlClass> : LazyControlToolWindow<ControlClass> where ControlClass : FrameworkElement, IToolControl
{
	/// <summary>
	/// Passes false for artificialFocusing.
	/// </summary>
	public FrameworkControlToolWindow(Func<ControlClass> construct, ToolWindowCategory icon, string name)
		: base(construct, icon, name, false)
	{
	}
}

public partial class PortableControlToolWindow<ControlClass> : LazyControlToolWindow<PortableControlHost<ControlClass>> where ControlClass : IPortableToolWindow
{
	readonly bool _EnableKeyboardPreview;

	/// <summary>
	/// Returns null while no package instance or add-in context is available, so factories built on
	/// it must accept a null IDE.
	/// </summary>
	protected static IGenericIDEWithGUI GetGenericIDE()
	{
		AddInContext context = VisualGDBPackageCommon.ProvideActiveInstance(true)?.EnsureAddInIsInitialized(false);
		if (context == null)
			return null;

		return context.GenericIDE;
	}

	protected override bool PreProcessMessage(ref System.Windows.Forms.Message msg)
	{
		const int WM_KEYDOWN = 0x0100;
		// Only key-down messages are previewed, and only when enabled; once a key translates, the
		// preview's result is returned as is and the base handler is skipped even when that result
		// is false.
		if (_EnableKeyboardPreview && msg.Msg == WM_KEYDOWN)
		{
			PortableControlHost<ControlClass> host = GetOrCreateControl(false);
			if (host != null)
			{
				IPortableToolWindowWithKeyboardPreview preview = host.ToolWindow as IPortableToolWindowWithKeyboardPreview;
				if (preview != null)
				{
					KeyPressResult? key = PortableKeyboard.Translate_WM_KEYDOWN((int)msg.WParam, (int)msg.LParam);
					if (key.HasValue)
						return preview.PreviewKeyPress(key.Value);
				}
			}
		}

		return base.PreProcessMessage(ref msg);
	}
}

public class KeyboardPreviewToolWindow<ControlClass> : FrameworkControlToolWindow<ControlClass> where ControlClass : FrameworkElement, ILocalVCUpdatable
{
	public KeyboardPreviewToolWindow(Func<ControlClass> creator, ToolWindowCategory icon, string name) : base(creator, icon, name)
	{
	}

	protected override bool PreProcessMessage(ref System.Windows.Forms.Message msg)
	{
		const int WM_KEYDOWN = 0x0100;
		if (msg.Msg == WM_KEYDOWN)
		{
			ControlClass control = GetOrCreateControl(false);
			if (control != null)
			{
				IToolWindowWithKeyboardPreview preview = control as IToolWindowWithKeyboardPreview;
				if (preview != null)
				{
					KeyPressResult? key = PortableKeyboard.Translate_WM_KEYDOWN((int)msg.WParam, (int)msg.LParam);
					// A key the preview handles stops here; otherwise processing continues to the
					// Escape check.
					if (key.HasValue && preview.PreviewKeyPress(key.Value))
						return true;
				}

				// Escape (wParam 27) is offered to the SmartTextBox that contains keyboard focus
				// and counts as handled if it consumes it.
				if ((int)msg.WParam == 27 && (Keyboard.FocusedElement as DependencyObject)?.FindVisualParent<SmartTextBox>()?.TryConsumeEscape() == true)
					return true;
			}
		}

		return base.PreProcessMessage(ref msg);
	}
}

namespace VisualGDB.VSPackage
{
	[Guid("FF900714-2948-43CE-8D5C-260F0C62CBB7")]
	public class GDBSessionToolWindow : PortableControlToolWindow<GDBSessionToolControl.ModelImpl>
	{
		public GDBSessionToolWindow() : base(() => new GDBSessionToolControl.ModelImpl(PackageServices.SessionProvider.GetSession(), GetGenericIDE(), PackageServices.GetThemingEngine().ThemingEngine.CommonColors), ToolWindowCategory.Preview, "GDB Session", true)
		{
		}
	}

	[Guid("3578D684-2529-43DB-8E3A-E1A3B76271DF")]
	public class ProgramConsoleToolWindow : DefaultControlToolWindow<GDBServerConsoleToolControl>
	{
		public ProgramConsoleToolWindow() : base(ToolWindowCategory.Console, "VisualGDB Program Console")
		{
		}
	}

	[Guid("3C472F55-0DF3-4AF0-96C9-5073F2FC142F")]
	public class VirtualGDBOutputToolWindow : DefaultControlToolWindow<GDBServerConsoleToolControl>
	{
		public VirtualGDBOutputToolWindow() : base(ToolWindowCategory.Console, "Inline GDB Output")
		{
		}
	}

	[Guid("E02D40AC-F8F2-4C79-9B7F-2102C41F8388")]
	public class CombinedConsoleToolWindow : PortableControlToolWindow<CombinedOutputToolControl.ControllerImpl>
	{
		/// <summary>
		/// Yields null while no IDE is available, leaving the window empty until a later creation
		/// attempt succeeds.
		/// </summary>
		public CombinedConsoleToolWindow() : base(() => GetGenericIDE() is IGenericIDEWithGUI ide ? new CombinedOutputToolControl.ControllerImpl(PackageServices.SessionProvider.GetSession(), ide.IDE.CreateCommandExecutor()) : null, ToolWindowCategory.Console, "VisualGDB Output", false)
		{

		}
	}

	[Guid("A3D787D9-1E94-48F1-A569-ADBFDAABA0F4")]
	public class SSHChannelToolWindow : DefaultControlToolWindow<SSHConsoleToolControl>
	{
		public SSHChannelToolWindow() : base(ToolWindowCategory.Console, "SSH Console")
		{

		}
	}

	[Guid("9CD631AA-39A8-4DF6-9DC1-A328CF9ED88B")]
	public class GDBServerConsoleToolWindow : DefaultControlToolWindow<GDBServerConsoleToolControl>
	{
		public GDBServerConsoleToolWindow() : base(ToolWindowCategory.Console, "GDBServer Console")
		{

		}
	}

	[Guid("F8DF89F6-1517-4CEE-A6D6-3922C39F3D74")]
	public class DiagnosticsToolWindow : FrameworkControlToolWindow<DiagnosticsToolControl>
	{
		public DiagnosticsToolWindow() : base(() => new DiagnosticsToolControl(), ToolWindowCategory.Preview, "VisualGDB diagnostics")
		{

		}
	}

	[Guid("880975F6-37C4-429A-B133-94530441F944")]
	public class FindSymbolResultsToolWindow : PortableControlToolWindow<SymbolResultsToolWindow.ModelImpl>
	{
		public FindSymbolResultsToolWindow() : base(DoCreateWindow, ToolWindowCategory.FindResults, "Find Symbol Results [Clang]", true)
		{

		}

		/// <summary>
		/// Returns null until both the add-in context and the language service instance are
		/// available.
		/// </summary>
		static SymbolResultsToolWindow.ModelImpl DoCreateWindow()
		{
			var package = VisualGDBPackageCommon.ProvideActiveInstance(true);
			var provider = package?.EnsureAddInIsInitialized(false);
			var cppls = package?.GetCppLanguageServiceInstance();

			if (provider == null || cppls == null)
				return null;

			return new SymbolResultsToolWindow.ModelImpl(provider.GenericIDE, PackageServices.SessionProvider.GetSession(), cppls.SymbolOperationHostAdapter);
		}
	}

	[Guid("D5BCD916-7D2A-46A1-8AB7-D492467DC39C")]
	public class CppEngineStatusToolWindow : FrameworkControlToolWindow<ClangIntellISenseDiagnosticsToolControl>
	{
		public CppEngineStatusToolWindow() : base(() => new ClangIntellISenseDiagnosticsToolControl(MemoryEditorServices.Instance), ToolWindowCategory.Preview, "Clang IntelliSense Diagnostics Console")
		{

		}
	}

	[Guid("94B2CD1A-16A0-4A14-A062-ED37676338A7")]
	public class AdvancedMemoryToolWindow : FrameworkControlToolWindow<AdvancedMemoryToolControl>
	{
		public AdvancedMemoryToolWindow() : base(() => new AdvancedMemoryToolControl(MemoryEditorServices.Instance), ToolWindowCategory.MemoryToolWindow, "Memory")
		{

		}

		const string TextPrefix = "Memory";
		bool _InstanceQueried;

		public override int OnShow(int fShow)
		{

			try
			{
				// Queried on first show; the flag is set only once the id reads as a uint, so
				// otherwise the next show retries.
				if (!_InstanceQueried)
				{
					object id;
					((IVsWindowFrame)Frame).GetProperty((int)__VSFPROPID.VSFPROPID_MultiInstanceToolNum, out id);
					if (id is uint)
					{
						// The caption uses a 1-based number: instance id 0 becomes "Memory 1".
						Caption = TextPrefix + " " + (((uint)id + 1)).ToString();
						_InstanceQueried = true;
						// The accessor is attached once, keyed by the instance id; the executor is
						// null when no package instance is active.
						if (!GetOrCreateControl(true).HasAccessor)
							GetOrCreateControl(true).AttachMemoryAccessor((int)(uint)id, VisualGDBPackageCommon.ProvideActiveInstance(false)?.IDE?.VariableEvaluator.MIExecutor);
					}
				}
			}
			catch//Must not fail
			{ }


			// Base handling runs on every show, even if the query above failed.
			return base.OnShow(fShow);
		}
	}

	[Guid("BDEF7319-086F-422E-A187-51B477276E17")]
	public class PreprocessorLensToolWindow : DefaultControlToolWindow<ProjectLensToolControl>
	{
		public PreprocessorLensToolWindow() : base(ToolWindowCategory.Graph, "Preprocessor Lens")
		{
		}
	}

	[Guid("0A5939C4-2215-493F-815D-DD3AD6DD4669")]
	public class LogCatToolWindow : DefaultControlToolWindow<LogcatToolControl>
	{
		public LogCatToolWindow() : base(ToolWindowCategory.AndroidLogCat_16x, "LogCat")
		{
		}
	}

	[Guid("B3375F6F-B117-40B4-828B-369B289F2CCD")]
	public class AndroidFileManagerToolWindow : DefaultControlToolWindow<AndroidFileManagerToolControl>
	{
		public AndroidFileManagerToolWindow() : base(ToolWindowCategory.Terminal, "File Manager")
		{
		}
	}


	[Guid("C90B62F4-04C4-4828-BBBB-751FDD5ABCFE")]
	public class EmbeddedRegistersToolWindow : PortableControlToolWindow<HardwareRegistersToolControl.ControllerImpl>
	{
		public EmbeddedRegistersToolWindow() : base(() => new HardwareRegistersToolControl.ControllerImpl(PackageServices.SessionProvider.GetSession(), GetGenericIDE()), ToolWindowCategory.PeripheralRegisters, "Hardware Registers", false)
		{
		}
	}

	[Guid("C043A459-3151-4981-ACEF-BD3C942B71B2")]
	public class RawTerminalToolWindow : PortableControlToolWindow<LowLevelTerminalToolControl.ModelImpl>
	{
		public RawTerminalToolWindow() : base(DoCreateWindow, ToolWindowCategory.SmartTerminal, "Smart Terminal", true)
		{

		}

		static LowLevelTerminalToolControl.ModelImpl DoCreateWindow()
		{
			return new LowLevelTerminalToolControl.ModelImpl(PackageServices.SessionProvider.GetSession(), GetGenericIDE(), null, null, null);
		}
	}

	[Guid("5A083B6B-1D10-4EBB-BF56-E30FBC2593CF")]
	public class MemoryExplorerToolWindow : FrameworkControlToolWindow<MemoryExplorerToolControl>
	{
		public MemoryExplorerToolWindow() : base(() => new MemoryExplorerToolControl(MemoryEditorServices.Instance), ToolWindowCategory.MemoryToolWindow, "Embedded Memory Explorer")
		{

		}
	}

	[Guid("7D4A5C7B-2258-43BE-8984-DA9C301D6A70")]
	public class ProfilerToolWindow : DefaultControlToolWindow<ProfilerToolControl>
	{
		public ProfilerToolWindow() : base(ToolWindowCategory.Profiler, "Live Profiling")
		{

		}
	}

	[Guid("1CA61259-D8E4-4727-8051-9D93A9A144B6")]
	public class RealTimeWatchToolWindow : KeyboardPreviewToolWindow<RealTimeWatchToolControl>
	{
		public RealTimeWatchToolWindow() : base(() => new RealTimeWatchToolControl(), ToolWindowCategory.RealTimeWatch, "Real-time watch")
		{
		}
	}

	[Guid("9A7C72E4-573B-4039-9473-E09CA6E9174B")]
	public class EmbeddedIntegrationTestToolWindow : FrameworkControlToolWindow<IntegrationTestStatusToolControl>
	{
		public EmbeddedIntegrationTestToolWindow() : base(() => new IntegrationTestStatusToolControl(), ToolWindowCategory.Tests, "Integration Tests")
		{
		}
	}

	[Guid("1DE905C4-AD05-4731-9FA6-BEA5836E8AF9")]
	public class ChronometerToolWindow : FrameworkControlToolWindow<ChronometerToolControl>
	{
		public ChronometerToolWindow() : base(() => new ChronometerToolControl(), ToolWindowCategory.Tests, "Chronometer")
		{
		}
	}

	[Guid("496D1B35-6384-463F-9239-4AB3186558DC")]
	public class CodeCoverageToolWindow : FrameworkControlToolWindow<CoverageReportsToolControl>
	{
		public CodeCoverageToolWindow() : base(() => new CoverageReportsToolControl(), ToolWindowCategory.CodeCoverage, "Code Coverage (VisualGDB)")
		{
		}
	}
}
