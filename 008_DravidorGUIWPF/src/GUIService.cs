/*
 * GUIService adds WPF window handling to the portable GUI service: before a modal WPF window is
 * shown, it picks a native window on the current thread to act as that window's owner so the
 * dialog stays above it. Each WPF window gets a WindowMonitor from CreateWindowWrapper; the
 * monitor follows the window's lifecycle events, brings it to the foreground shortly after its
 * native handle appears, and detaches when it closes. Owner selection tries the active window
 * first, then scans the visible, enabled windows of the thread, and the host can override the
 * choice through LocateMainApplicationWindow. Fallback message boxes go to WinformsAdapter.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF.AttachedProperties.Internal;

namespace Dravidor.GUI.WPF
{
	public class GUIService : PortableGUIService
	{
		public GUIService(string productName, Assembly primaryAssembly, string defaultWindowIconURL) : base(productName, primaryAssembly, defaultWindowIconURL)
		{
		}

		/// <summary>
		/// Null until EnableWindowWorkaroundEventCollection runs; from then on it receives every
		/// line raised through OutputDebugLine, including the owner-selection log lines.
		/// </summary>
		internal List<string> WindowWorkaroundLog;
		
		public void EnableWindowWorkaroundEventCollection()
		{ 
			// Without this guard a second call would attach another handler, and each log line
			// would be added twice.
			if (WindowWorkaroundLog != null)
				return;
			WindowWorkaroundLog = new List<string>();
			OutputDebugLine += new System.Action<string>(l => WindowWorkaroundLog.Add(l));
		}
		/// <summary>
		/// Handlers receive the candidate windows and the heuristic choice, and may set args.Window
		/// to one of the candidates; DetermineTopLevelWindowUsingWin32API discards any other value.
		/// </summary>
		public event EventHandler<LocateMainApplicationWindowEventArgs> LocateMainApplicationWindow;

		IntPtr DoLocateMainApplicationWindow(IntPtr[] visibleEnabledWindows, IntPtr biggestWindow)
		{
			try
			{
				LocateMainApplicationWindowEventArgs args = new LocateMainApplicationWindowEventArgs(visibleEnabledWindows, biggestWindow);
				LocateMainApplicationWindow?.Invoke(this, args);
				return args.Window;
			}
			catch
			{
				// An exception thrown by a handler is swallowed here and turned into IntPtr.Zero,
				// which the caller treats as "no suggestion" and so keeps its own choice.
				return IntPtr.Zero;
			}
		}

        /// <summary>
        /// P/Invoke declarations and small helpers used to enumerate thread windows, read their
        /// styles and sizes, and change activation.
        /// </summary>
        private static class Win32Wrappers
        {
			
            /// <summary>
            /// Specifies the zero-based offset to the window style.
            /// </summary>
            public const int GWL_STYLE = -16;

            /// <summary>
            /// Specifies the zero-based offset to the extended window style.
            /// </summary>
            public const int GWL_EXSTYLE = -20;

            /// <summary>
            /// Specifies a window that should be placed above all non-topmost windows and should stay above them, 
            /// even when the window is deactivated.
            /// </summary>
            public const int WS_EX_TOPMOST = 0x00000008;

            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern uint GetCurrentThreadId();

			[DllImport("user32.dll", SetLastError = false)]
			public static extern bool EnumThreadWindows(uint dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

			public delegate bool EnumThreadDelegate(IntPtr hwnd, IntPtr lParam);

			public enum WindowStyles : uint
			{
				WS_BORDER = 0x800000,
				WS_CAPTION = 0xc00000,
				WS_CHILD = 0x40000000,
				WS_CLIPCHILDREN = 0x2000000,
				WS_CLIPSIBLINGS = 0x4000000,
				WS_DISABLED = 0x8000000,
				WS_DLGFRAME = 0x400000,
				WS_GROUP = 0x20000,
				WS_HSCROLL = 0x100000,
				WS_MAXIMIZE = 0x1000000,
				WS_MAXIMIZEBOX = 0x10000,
				WS_MINIMIZE = 0x20000000,
				WS_MINIMIZEBOX = 0x20000,
				WS_OVERLAPPED = 0x0,
				WS_OVERLAPPEDWINDOW = 0xcf0000,
				WS_POPUP = 0x80000000,
				WS_POPUPWINDOW = 0x80880000,
				WS_SIZEFRAME = 0x40000,
				WS_SYSMENU = 0x80000,
				WS_TABSTOP = 0x10000,
				WS_VISIBLE = 0x10000000,
				WS_VSCROLL = 0x200000
			}

			public enum WindowStylesEx : uint
			{
				WS_EX_ACCEPTFILES = 0x00000010,
				WS_EX_APPWINDOW = 0x00040000,
				WS_EX_CLIENTEDGE = 0x00000200,
				WS_EX_COMPOSITED = 0x02000000,
				WS_EX_CONTEXTHELP = 0x00000400,
				WS_EX_CONTROLPARENT = 0x00010000,
				WS_EX_DLGMODALFRAME = 0x00000001,
				WS_EX_LAYERED = 0x00080000,
				WS_EX_LAYOUTRTL = 0x00400000,
				WS_EX_LEFT = 0x00000000,
				WS_EX_LEFTSCROLLBAR = 0x00004000,
				WS_EX_LTRREADING = 0x00000000,
				WS_EX_MDICHILD = 0x00000040,
				WS_EX_NOACTIVATE = 0x08000000,
				WS_EX_NOINHERITLAYOUT = 0x00100000,
				WS_EX_NOPARENTNOTIFY = 0x00000004,
				WS_EX_OVERLAPPEDWINDOW = 0x00000300,
				WS_EX_PALETTEWINDOW = 0x00000188,
				WS_EX_RIGHT = 0x00001000,
				WS_EX_RIGHTSCROLLBAR = 0x00000000,
				WS_EX_RTLREADING = 0x00002000,
				WS_EX_STATICEDGE = 0x00020000,
				WS_EX_TOOLWINDOW = 0x00000080,
				WS_EX_TOPMOST = 0x00000008,
				WS_EX_TRANSPARENT = 0x00000020,
				WS_EX_WINDOWEDGE = 0x00000100
			}
			public struct Rect
			{
				public int Left;
				public int Top;
				public int Right;
				public int Bottom;

				/// <summary>
				/// Width and Height are returned as long so that their product in
				/// DetermineTopLevelWindowUsingWin32API is computed in 64 bits.
				/// </summary>
				public long Width => Right - Left;

				public long Height => Bottom - Top;
			}


			[DllImport("user32.dll", SetLastError = true)]
			public static extern bool GetWindowRect(IntPtr hwnd, out Rect lpRect);

			[DllImport("user32.dll")]
			public static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);
			
			[DllImport("user32.dll", SetLastError = true)]
			public static extern bool SetForegroundWindow(IntPtr hWnd);

			[DllImport("user32.dll")]
			public static extern IntPtr GetForegroundWindow();

			[DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
			public static extern IntPtr GetActiveWindow();

			[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			private static extern Int32 GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, Int32 nMaxCount);

			/// <summary>
			/// The StringBuilder capacity is passed as nMaxCount, so a title longer than max is cut
			/// off by the API rather than overrunning the buffer.
			/// </summary>
			public static string GetWindowText(IntPtr hwnd, int max = 1024)
			{
				System.Text.StringBuilder b = new System.Text.StringBuilder { Capacity = max };
				GetWindowText(hwnd, b, b.Capacity);
				return b.ToString();
			}
			[DllImport("user32.dll", SetLastError = true)]
			public static extern bool GetWindowInfo(IntPtr hwnd, ref WINDOWINFO pwi);

			public struct WINDOWINFO
			{
				public Int32 cbSize;
				public Rect rcWindow;
				public Rect rcClient;
				public Int32 dwStyle;
				public Int32 dwExStyle;
				public UInt32 dwWindowStatus;
				public UInt32 cxWindowBorders;
				public UInt32 cyWindowBorders;
				public UInt16 atomWindowType;
				public UInt16 wCreatorVersion;
			}

			/// <summary>
			/// Enum.GetValues returns values in ascending unsigned order, and each matched value's
			/// bits are cleared, so a composite flag whose parts come first is printed as its
			/// parts: for 0xc00000, WS_DLGFRAME and WS_BORDER match, and WS_CAPTION no longer does.
			/// A zero value such as WS_OVERLAPPED always matches, so 0x18000000 gives
			/// "WS_OVERLAPPED WS_DISABLED WS_VISIBLE ".
			/// </summary>
			public static string FormatEnumValue(UInt32 value, Type e)
			{
				System.Text.StringBuilder b = new System.Text.StringBuilder();
				foreach (var v in Enum.GetValues(e))
				{
					var i = Convert.ToUInt32(v);
					if ((value & i) == i)
					{
						value &= ~i;
						b.Append($"{v} ");
					}
				}
				return b.ToString();
			}
			public static string FormatWindowStyle(UInt32 value) => FormatEnumValue(value, typeof(WindowStyles));
			[DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
			public static extern IntPtr GetParent(IntPtr hWnd);
		}

		static bool IsVisibleNonDisabledWindow(IntPtr hwnd)
		{
			// Both bits are masked, and the result must equal WS_VISIBLE alone. A visible but
			// disabled style of 0x18000000 therefore masks to 0x18000000 and returns false.
			if ((((Win32Wrappers.WindowStyles)(long)Win32Wrappers.GetWindowLong(hwnd, Win32Wrappers.GWL_STYLE)) & (Win32Wrappers.WindowStyles.WS_DISABLED | Win32Wrappers.WindowStyles.WS_VISIBLE)) == Win32Wrappers.WindowStyles.WS_VISIBLE)
				return true;
			return false;
		}

		class WindowMonitor : WindowWrapper
		{
			/// <summary>
			/// Non-null only from SourceInitialized until the first tick or until the window
			/// closes.
			/// </summary>
			DispatcherTimer _ActivationCheckTimer;
			/// <summary>
			/// Set on Activated and reset to default on Deactivated.
			/// </summary>
			DateTime _ActivationTime;
			public WindowMonitor(PortableGUIService service, Window window) : base(service, window)
			{
				Window.SourceInitialized += OnWPFWindowShowing;
				Window.Closed += OnWPFWindowClosed;
				Window.Activated += _Window_Activated;
				Window.Deactivated += _Window_Deactivated;
				RegisterAsPending = true;
			}

			void StopTimer()
			{
				_ActivationCheckTimer?.Stop();
				_ActivationCheckTimer = null;
			}

			/// <summary>
			/// Acts as a one-shot: it runs once, about 200 ms after the native handle exists. If
			/// this thread's active window is not this window, it forces the window to the
			/// foreground. The timer is then stopped and dropped whatever happened, because
			/// exceptions are swallowed before StopTimer.
			/// </summary>
			void _ActivationCheckTimer_Tick(object sender, EventArgs e)
			{
				try
				{
					WindowInteropHelper wih = new WindowInteropHelper(Window);
					IntPtr aw = Win32Wrappers.GetActiveWindow();
					var timediff = DateTime.Now - _ActivationTime;
					if (_ActivationCheckTimer != null)
					{
						if (aw != wih.Handle)
						{
							Win32Wrappers.SetForegroundWindow(wih.Handle);
						}
					}
				}
				catch
				{
				}
				StopTimer();
				return;
			}
			void _Window_Activated(object sender, EventArgs e)
			{
				_ActivationTime = DateTime.Now;
			}

			void _Window_Deactivated(object sender, EventArgs e)
			{
				_ActivationTime = default(DateTime);
			}

			/// <summary>
			/// Tries candidates in order of preference: the active window, then the only visible
			/// enabled thread window, then the host's suggestion, then the single captionless
			/// window or the largest window. With no candidates at all, the result is IntPtr.Zero.
			/// </summary>
			protected IntPtr DetermineTopLevelWindowUsingWin32API()
			{
				//This should return all windows in the desktop manager that have WS_VISIBLE and subset of them are enabled
				//However we exclude the disabled ones here by contract
				//Most likely we should switch to Win7+ API for this instead: http://msdn.microsoft.com/en-US/library/windows/desktop/dd318716
				//http://www.pinvoke.net/default.aspx/user32.EnumThreadWindows
				LogLine("Determining the top-level window to show a WPF popup...");

				//This is not very reliable. E.g. it does not return MessageBoxW windows because
				//it considers them preliminary. We keep it around as a later fallback.
				var activeWindow = Win32Wrappers.GetActiveWindow();
				// A topmost active window is not used as the owner; the code falls through to
				// enumeration instead.
				if (activeWindow != IntPtr.Zero && (((long)Win32Wrappers.GetWindowLong(activeWindow, Win32Wrappers.GWL_EXSTYLE) & Win32Wrappers.WS_EX_TOPMOST) == 0))
				{
					LogLine($"GetActiveWindow() returned {(ulong)activeWindow:x}. Will use it.");
					return activeWindow;
				}

				List<IntPtr> visibleEnabledWindows = new List<IntPtr>();

				// Only top-level windows belonging to the calling thread are enumerated. The
				// callback returns true so that enumeration continues over all of them.
				Win32Wrappers.EnumThreadWindows(Win32Wrappers.GetCurrentThreadId(), new Win32Wrappers.EnumThreadDelegate( (hwnd, _) => { if (IsVisibleNonDisabledWindow(hwnd)) visibleEnabledWindows.Add(hwnd); return true; }), IntPtr.Zero);
				// With exactly one candidate, the host event is never raised.
				if (visibleEnabledWindows.Count == 1)
				{
					LogLine($"Found a single visible window that is not disabled({(ulong)visibleEnabledWindows[0]:x}). Will use it.");
					return visibleEnabledWindows[0];
				}
				LogLine($"Found {visibleEnabledWindows.Count} visible windows. Analyzing...");

				IntPtr bestWindow = IntPtr.Zero;
				long bestSize = 0;
				var noncaption = new List<IntPtr>();
				foreach (var w in visibleEnabledWindows)
				{
					// Area decides: an 800x600 window (480000) beats one of 300x200 (60000). A
					// zero-area window is skipped entirely, including the caption check. A window
					// whose GetWindowRect call fails is still checked for a caption.
					if (Win32Wrappers.GetWindowRect(w, out var r))
					{
						var size = r.Width * r.Height;
						if (size == 0)
							continue;
						if (size > bestSize)
						{
							bestSize = size;
							bestWindow = w;
						}
					}
					if((((Win32Wrappers.WindowStyles)(long)Win32Wrappers.GetWindowLong(w, Win32Wrappers.GWL_STYLE)) & (Win32Wrappers.WindowStyles.WS_CAPTION)) == 0)
						noncaption.Add(w);
				}
				var selected = bestWindow;
				// A single window without WS_CAPTION wins over the largest window. With zero or
				// several captionless windows, the largest window stays selected.
				if (noncaption.Count == 1)
					selected = noncaption[0];
				var service = _Service as GUIService;
				var suggested = service == null ? IntPtr.Zero : service.DoLocateMainApplicationWindow(visibleEnabledWindows.ToArray(), selected);
				LogLine($"GUI host suggests using {(ulong)suggested:x}");
				if (suggested != IntPtr.Zero)
				{
					// This keeps the host's choice within the enumerated candidates.
					if(!visibleEnabledWindows.Contains(suggested))
					{
						LogLine($"Suggested window is not included in the original list. Reverting...");
						suggested = IntPtr.Zero;
					}
				}
				if(suggested == IntPtr.Zero)
				{
					LogLine($"Defaulting to {(ulong)selected:x}.");
					suggested = selected;
				}
				LogLine($"Will show the dialog on top of {(ulong)suggested:x}.");
				return suggested;
			}
			/// <summary>
			/// Only Win32 mode does anything here. An owner that is already set is kept if it is
			/// still visible and enabled.
			/// </summary>
			public void ApplyWorkaroundMode(WindowOrderWorkaroundMode mode)
			{
				if (mode == WindowOrderWorkaroundMode.Win32)
				{
					var helper = new WindowInteropHelper(Window);
					//Don't do anything if another window was already set
					if (helper.Owner != IntPtr.Zero && IsVisibleNonDisabledWindow(helper.Owner))
						return;

					IntPtr owner = DetermineTopLevelWindowUsingWin32API();

					if (owner != IntPtr.Zero)
					{
						try
						{
							helper.Owner = owner;
						}
						catch
						{
							//There is an extra race condition possible if the owner window is closed before this method is called
						}
					}
				}
			}
			/// <summary>
			/// Detaching all four handlers releases the window's references to this monitor.
			/// Stopping the timer prevents a pending tick from activating a closed window.
			/// </summary>
			void OnWPFWindowClosed(object sender, EventArgs e)
			{
				ReportWindowClosed();
				Window.SourceInitialized -= OnWPFWindowShowing;
				Window.Closed -= OnWPFWindowClosed;
				Window.Activated -= _Window_Activated;
				Window.Deactivated -= _Window_Deactivated;

				StopTimer();
			}

			/// <summary>
			/// StopTimer runs first so that a repeated SourceInitialized cannot leave an earlier
			/// timer running. Setting IsEnabled starts the timer at once, but the first Tick comes
			/// 200 ms later on the dispatcher, after the handler has been attached.
			/// </summary>
			void OnWPFWindowShowing(object sender, EventArgs e)
			{
				ReportWindowShowing();
				StopTimer();
				_ActivationCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200), IsEnabled = true };
				_ActivationCheckTimer.Tick += _ActivationCheckTimer_Tick;
			}
		}

		/// <summary>
		/// The WinForms box always produces a result, so this override never returns null.
		/// </summary>
		public override CommonDialogResult? TryShowFallbackMessageBox(AdvancedMessageBoxRequest rq)
        {
			return WinformsAdapter.ShowWinformsMessageBox(rq);
        }

		/// <summary>
		/// Whether or not the window has a Style, the monitor applies
		/// WindowOrderWorkaroundMode.Win32 to choose an owner before the base class shows the
		/// window.
		/// </summary>
		public override bool? ShowModalWindowSync(Window window)
		{
			//We set the owner once since the very beginning
			//Note that otherwise WndProp owns the window, but resets the z-order most times if one fo the other windows is activated
			//We resort to Win32 API to resolve it: https://msdn.microsoft.com/en-us/library/ms997537.aspx#winform_topmost

			if(window.Style != null)
            {
				var setting = WindowOrderWorkaround.GetWorkaroundMode(window);
                (ProvideWindowMonitor(window) as WindowMonitor)?.ApplyWorkaroundMode(WindowOrderWorkaroundMode.Win32);
            }
            else
            {
                (ProvideWindowMonitor(window) as WindowMonitor)?.ApplyWorkaroundMode(WindowOrderWorkaroundMode.Win32);
            }

			return base.ShowModalWindowSync(window);
		}
		protected override bool ShouldSetOwnerForWindow(Window wnd)
		{
			// The base class assigns an owner only to windows whose attached workaround mode is
			// None; windows with any other mode get their owner from ApplyWorkaroundMode instead.
			return base.ShouldSetOwnerForWindow(wnd) && (WindowOrderWorkaround.GetWorkaroundMode(wnd) == WindowOrderWorkaroundMode.None);
		}

		protected override WindowWrapper CreateWindowWrapper(Window wnd)
		{
			// Every wrapper the base creates through this service is a WindowMonitor, so the
			// WindowMonitor casts in this class match wrappers built here.
			return new WindowMonitor(this, wnd);
		}

		internal static void ReportException(Exception ex)
		{
			PortableGUIService.ReportExceptionStatic(ex);
		}
		internal static void LogException(Exception ex, string hint) => PortableGUIService.LogException(ex, hint);

		public void LogWindowRelatedLine(string line)
		{
			LogLine(line);
		}

		/// <summary>
		/// Does nothing unless the shared _Instance is a GUIService.
		/// </summary>
		internal static void ApplyWindowOrderWorkaroundUsingDefaultService(Window window, WindowOrderWorkaroundMode mode)
        {
			(_Instance as GUIService)?.ProvideWindowMonitor(window).AsNonNull<WindowMonitor>().ApplyWorkaroundMode(mode);
		}
	}
}
