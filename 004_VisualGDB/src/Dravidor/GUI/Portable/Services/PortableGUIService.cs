using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Theming;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// The GUI service of the process: message boxes, common dialogs, the UI-thread invoker and
	/// modal windows. The host creates one instance (a subclass for its windowing system) on the
	/// UI thread; the last one created is the one that LocateOnce finds.
	/// </summary>
	public abstract class PortableGUIService
	{
		protected static PortableGUIService _Instance;

		public readonly string ProductName;
		public readonly Assembly PrimaryAssembly;
		public readonly string DefaultWindowIconURL;

		public readonly PortableMessageBoxes MessageBoxes;
		public readonly PortableCommonDialogs CommonDialogs;
		public readonly PortableInvoker Invoker;
		public readonly ThemingEngine ThemingEngine;
		public readonly FontEngine FontEngine = new FontEngine();
		public readonly PortableIconLibrary IconLibrary = new PortableIconLibrary();
		public readonly PortableGlyphLibrary GlyphLibrary = new PortableGlyphLibrary();
		public readonly PortableMenuItemFactory MenuItemFactory;

		/// <summary>
		/// The large image shown on the banner of wizards; null shows none.
		/// </summary>
		public string WizardLogoURL { get; set; }

		public PortableKeyModifiers CurrentKeyModifiers => PortableKeyboard.GetCurrentKeyModifiers();

		/// <summary>
		/// Diagnostic lines about window handling.
		/// </summary>
		public event Action<string> OutputDebugLine;

		/// <summary>
		/// Exceptions that the service logs (LogException), with the hint of what failed; while the
		/// host listens here, they go here instead of to OutputDebugLine.
		/// </summary>
		public event Action<Exception, string> OutputExceptionLog;

		protected PortableGUIService(string productName, Assembly primaryAssembly, string defaultWindowIconURL)
		{
			ProductName = productName;
			PrimaryAssembly = primaryAssembly;
			DefaultWindowIconURL = defaultWindowIconURL;
			Invoker = new PortableInvoker(Dispatcher.CurrentDispatcher);
			ThemingEngine = new ThemingEngine(defaultWindowIconURL);
			MessageBoxes = new PortableMessageBoxes(this);
			CommonDialogs = new PortableCommonDialogs(this);
			MenuItemFactory = new PortableMenuItemFactory(this);
			_Instance = this;
		}

		/// <summary>
		/// The version of the product's primary assembly, or of this library while no service
		/// exists (as in the command-line program).
		/// </summary>
		public static string ProductVersionString => (_Instance?.PrimaryAssembly ?? typeof(PortableGUIService).Assembly).GetName().Version.ToString();

		/// <summary>
		/// Returns the GUI service that the element works under. When there is none, this returns
		/// null, or throws if <paramref name="throwIfNotFound"/> is set.
		/// </summary>
		public static PortableGUIService LocateOnce(DependencyObject element, bool throwIfNotFound = true)
		{
			var service = (element != null ? InstalledService.Get(element) : null) ?? _Instance;
			if (service == null && throwIfNotFound)
				throw new InvalidOperationException("No GUI service has been created");
			return service;
		}

		public void LogLine(string line) => OutputDebugLine?.Invoke(line);

		/// <summary>
		/// Puts an element that the host shows outside this service's windows (an editor margin, a
		/// tool window, a popup) under this service; its children inherit it, so LocateOnce finds it.
		/// </summary>
		public void Install(FrameworkElement element) => element.SetValue(InstalledService.Property, this);

		/// <summary>
		/// The inherited property that Install sets. It is registered on first use only, so that
		/// code which never hands in an element (the command-line program) needs no WPF framework.
		/// </summary>
		static class InstalledService
		{
			public static readonly DependencyProperty Property = DependencyProperty.RegisterAttached("Service", typeof(PortableGUIService), typeof(PortableGUIService), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

			public static PortableGUIService Get(DependencyObject element) => element.GetValue(Property) as PortableGUIService;
		}

		/// <summary>
		/// The placement for a popup's custom placement callback at a point of the target in device
		/// independent units: WPF reads the callback's points in device pixels, so the point is
		/// scaled by the target's DPI first.
		/// </summary>
		public static System.Windows.Controls.Primitives.CustomPopupPlacement[] ComputePopupPlacement(Point position, FrameworkElement target, System.Windows.Controls.Primitives.PopupPrimaryAxis axis)
		{
			var toDevice = PresentationSource.FromVisual(target)?.CompositionTarget?.TransformToDevice;
			if (toDevice.HasValue)
				position = toDevice.Value.Transform(position);
			return new[] { new System.Windows.Controls.Primitives.CustomPopupPlacement(position, axis) };
		}

		#region Exceptions
		/// <summary>
		/// Shows the exception to the user through the service of the sender. A cancelled
		/// operation is not an error and is not shown.
		/// </summary>
		public static void ReportException(object sender, Exception ex)
		{
			var service = sender is DependencyObject obj ? LocateOnce(obj, false) : _Instance;
			if (service != null)
				service.ReportException(ex);
			else
				LogException(ex, null);
		}

		public static void ReportExceptionStatic(Exception ex) => ReportException(null, ex);

		public void ReportException(Exception ex)
		{
			if (ex is OperationCanceledException)
				return;
			LogException(ex, null);
			MessageBoxes.ShowException(ex);
		}

		public static void LogException(Exception ex, string hint)
		{
			var text = hint == null ? ex.ToString() : hint + ": " + ex;
			Trace.WriteLine(text);
			var exceptionLog = _Instance?.OutputExceptionLog;
			if (exceptionLog != null)
				exceptionLog(ex, hint ?? "error");
			else
				_Instance?.LogLine(text);
		}

		/// <summary>
		/// Runs an action of a GUI handler and reports what it throws instead of passing it on.
		/// </summary>
		public static void WrapExceptions(DependencyObject sender, Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				ReportException(sender, ex);
			}
		}
		#endregion

		/// <summary>
		/// Fills a menu with one item per element (a node with children becomes a submenu); with
		/// clearMenu the items it held before go first.
		/// </summary>
		public void PopulateContextMenu<T>(System.Windows.Controls.ContextMenu menu, IEnumerable<T> elements, Func<T, ITreeNode2> createItem, bool clearMenu)
		{
			if (clearMenu)
				menu.Items.Clear();
			foreach (var element in elements)
				menu.Items.Add(Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations.DynamicContextMenuItem.WrapItem(createItem(element), this));
		}

		public static void OpenURLOrDirectory(string urlOrDirectory)
		{
			Process.Start(new ProcessStartInfo(urlOrDirectory) { UseShellExecute = true });
		}

		#region Windows
		private readonly List<WindowWrapper> _OpenWindows = new List<WindowWrapper>();
		// Keyed by object so that the class loads where WPF is missing (the command line under Mono).
		private readonly ConditionalWeakTable<object, WindowWrapper> _Wrappers = new ConditionalWeakTable<object, WindowWrapper>();

		/// <summary>
		/// Raised when one of the service's windows is shown (TopLevelWindow: that window) and when
		/// one closes (TopLevelWindow: the open window left last, null when none is left), on the
		/// thread that shows or closes it. The IDE turns its shell's modeless state off while a
		/// window of the service is up.
		/// </summary>
		public event EventHandler<Dravidor.GUI.WPF.TopLevelWindowChangedEventArgs> TopLevelWindowChanged;

		internal void RegisterOpenWindow(WindowWrapper wrapper)
		{
			bool added = false;
			lock (_OpenWindows)
				if (!_OpenWindows.Contains(wrapper))
				{
					_OpenWindows.Add(wrapper);
					added = true;
				}
			if (added)
				TopLevelWindowChanged?.Invoke(this, new Dravidor.GUI.WPF.TopLevelWindowChangedEventArgs(wrapper.Window, Dravidor.GUI.WPF.WindowOperation.WindowShown));
		}

		internal void UnregisterWindow(WindowWrapper wrapper)
		{
			Window left;
			lock (_OpenWindows)
			{
				if (!_OpenWindows.Remove(wrapper))
					return;
				left = _OpenWindows.LastOrDefault()?.Window;
			}
			TopLevelWindowChanged?.Invoke(this, new Dravidor.GUI.WPF.TopLevelWindowChangedEventArgs(left, Dravidor.GUI.WPF.WindowOperation.WindowClosed));
		}

		protected WindowWrapper ProvideWindowMonitor(Window window) => _Wrappers.GetValue(window, w => CreateWindowWrapper((Window)w));

		protected virtual WindowWrapper CreateWindowWrapper(Window window) => new WindowWrapper(this, window);

		/// <summary>
		/// A window that already has an owner keeps it.
		/// </summary>
		protected virtual bool ShouldSetOwnerForWindow(Window window) => window.Owner == null;

		/// <summary>
		/// The owner of a new dialog: the active one of this service's visible windows, else the
		/// one opened last, else the application's main window.
		/// </summary>
		Window LocateOwnerWindow(Window window)
		{
			Window[] candidates;
			lock (_OpenWindows)
				candidates = _OpenWindows.Select(w => w.Window).Where(w => w != window && w.IsVisible).ToArray();
			var owner = candidates.FirstOrDefault(w => w.IsActive) ?? candidates.LastOrDefault();
			if (owner == null)
			{
				var main = Application.Current?.MainWindow;
				if (main != null && main != window && main.IsVisible)
					owner = main;
			}
			return owner;
		}

		/// <summary>
		/// A wizard over the pages, shown by this service when it runs.
		/// </summary>
		public Dravidor.GUI.Portable.Dialogs.WizardController CreateWizard(string title, Dravidor.GUI.Portable.Dialogs.WizardPageController[] pages)
		{
			return new Dravidor.GUI.Portable.Dialogs.WizardController(title, pages, this, 900, 700);
		}

		/// <summary>
		/// Shows the window as a modal dialog over the window that owns it and returns its
		/// DialogResult.
		/// </summary>
		public virtual bool? ShowModalWindowSync(Window window)
		{
			ProvideWindowMonitor(window);
			if (ShouldSetOwnerForWindow(window))
			{
				var owner = LocateOwnerWindow(window);
				if (owner != null)
					window.Owner = owner;
			}

			if (window.Icon == null && DefaultWindowIconURL != null)
			{
				try
				{
					window.Icon = new BitmapImage(new Uri(DefaultWindowIconURL, UriKind.Absolute));
				}
				catch (Exception ex)
				{
					LogException(ex, "Failed to load the window icon");
				}
			}

			return window.ShowDialog();
		}

		/// <summary>
		/// Shows the model's dialog and returns the result the model made of the button that
		/// closed it.
		/// </summary>
		public _Result ShowModelBasedWindow<_Result>(IModalViewModelWithResult<_Result> model) => new ModalContentWindow().Run(this, model);
		#endregion

		/// <summary>
		/// Shows a plain message box through the host's own means, when it has any. Null means
		/// the host has none.
		/// </summary>
		public virtual CommonDialogResult? TryShowFallbackMessageBox(AdvancedMessageBoxRequest rq) => null;
	}
}
