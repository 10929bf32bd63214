/*
 * Extends the portable GUI service for WPF by wrapping each window it creates a wrapper for in a
 * monitor that works around popups opening behind other windows. Before a window is shown modally,
 * the monitor picks an owner through Win32 calls. It prefers the active window if that window is
 * not topmost. Otherwise it picks a visible, enabled window of the current thread by size and
 * style, and the host may override that choice through an event. Once the window's handle exists,
 * a one-shot 200 ms timer forces it to the foreground if it is still not active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Dialogs;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using Dravidor.GUI.WPF.AttachedProperties.Internal;

namespace Dravidor.GUI.WPF
{
	public class GUIService : PortableGUIService
	{
		/// <summary>
		/// P/Invoke declarations for the user32 and kernel32 calls the monitor uses, plus helpers
		/// that turn a style word into flag names.
		/// </summary>
		private static class Win32Wrappers
		{
		#region Win32MessageBox

			[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
			public static extern uint GetCurrentThreadId();
			
			[DllImport("User32.dll")]
			public static extern bool EnumThreadWindows(	uint dwThreadId, 	 EnumThreadDelegate lpfn, IntPtr lParam);

			[DllImport("User32.dll", SetLastError = true)]
			public static extern bool GetWindowRect(IntPtr hwnd, out Rect lpRect);

			public struct Rect
			{
				public int Left, Top, Right, Bottom;
				public long Width { get { return Right - Left; } }
				public long Height { get { return Bottom - Top; } }
			}

			public delegate bool EnumThreadDelegate(IntPtr hwnd, IntPtr lParam);

			[DllImport("User32.dll")]
			public static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);

			[DllImport("User32.dll", SetLastError = true)]
			public static extern bool SetForegroundWindow(IntPtr hWnd);

			[DllImport("User32.dll")]
			public static extern IntPtr GetForegroundWindow();

			[DllImport("User32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
			public static extern IntPtr GetActiveWindow();

			/// <summary>
			/// Indices for GetWindowLong: GWL_STYLE reads the style word, and GWL_EXSTYLE reads the
			/// extended style word that WS_EX_TOPMOST is tested against.
			/// </summary>
			public const int GWL_STYLE = (-16);
			public const int GWL_EXSTYLE = (-20);
			public const int WS_EX_TOPMOST = 8;

			[DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

			/// <summary>
			/// The buffer holds max characters including the terminator, so titles longer than
			/// max-1 characters come back truncated.
			/// </summary>
			public static string GetWindowText(IntPtr hwnd, int max = 1024)
			{
				var sb = new System.Text.StringBuilder { Capacity = max };
				GetWindowText(hwnd, sb, sb.Capacity);
				return sb.ToString();
			}

			/// <summary>
			/// Per Win32, cbSize must be set to the size of this struct before it is passed to
			/// GetWindowInfo.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)] 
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

			[DllImport("User32.dll", SetLastError = true)]
			public static extern bool GetWindowInfo(IntPtr hwnd, ref WINDOWINFO pwi);

			[DllImport("User32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
			public static extern IntPtr GetParent(IntPtr hWnd);

			[Flags]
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
				WS_EX_OVERLAPPEDWINDOW = (WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE),
				WS_EX_PALETTEWINDOW = (WS_EX_WINDOWEDGE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST),
				WS_EX_RIGHT = 0x00001000,
				WS_EX_RIGHTSCROLLBAR = 0x00000000,
				WS_EX_RTLREADING = 0x00002000,
				WS_EX_STATICEDGE = 0x00020000,
				WS_EX_TOOLWINDOW = 0x00000080,
				WS_EX_TOPMOST = 0x00000008,
				WS_EX_TRANSPARENT = 0x00000020,
				WS_EX_WINDOWEDGE = 0x00000100
			}

			[Flags]
			public enum WindowStyles : uint
			{
				WS_BORDER = 0x00800000,
				WS_CAPTION = 0x00C00000,
				WS_CHILD = 0x40000000,
				WS_CLIPCHILDREN = 0x02000000,
				WS_CLIPSIBLINGS = 0x04000000,
				WS_DISABLED = 0x08000000,
				WS_DLGFRAME = 0x00400000,
				WS_GROUP = 0x00020000,
				WS_HSCROLL = 0x00100000,
				WS_MAXIMIZE = 0x01000000,
				WS_MAXIMIZEBOX = 0x00010000,
				WS_MINIMIZE = 0x20000000,
				WS_MINIMIZEBOX = 0x00020000,
				WS_OVERLAPPED = 0x00000000,
				WS_OVERLAPPEDWINDOW = (WS_OVERLAPPED | WS_CAPTION | WS_SYSMENU | WS_SIZEFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX),
				WS_POPUP = 0x80000000u,
				WS_POPUPWINDOW = (WS_POPUP | WS_BORDER | WS_SYSMENU),
				WS_SIZEFRAME = 0x00040000,
				WS_SYSMENU = 0x00080000,
				WS_TABSTOP = 0x00010000,
				WS_VISIBLE = 0x10000000,
				WS_VSCROLL = 0x00200000
			}



			/// <summary>
			/// Greedily decodes a flags value by walking the members in Enum.GetValues order, which
			/// is ascending unsigned value. Each member whose bits are all still set has its name
			/// appended and its bits cleared, so a composite that follows its parts no longer
			/// matches. A zero-valued member always matches, and bits that match no member are
			/// dropped. Example, WindowStyles with 0x00C00000: WS_OVERLAPPED (0) is appended, then
			/// WS_DLGFRAME (0x00400000) and WS_BORDER (0x00800000) clear the value, so WS_CAPTION
			/// is not listed.
			/// </summary>
			public static string FormatEnumValue(uint value, Type e)
			{
				var sb = new System.Text.StringBuilder();
				foreach(var v in Enum.GetValues(e))
				{
					uint c = Convert.ToUInt32(v);
					if ((value & c) == c)
					{
						value &= ~c;
						sb.Append(string.Format("{0} ", v));
					}
				}
				return sb.ToString();
			}

			public static string FormatWindowStyle(uint value)
			{
				return FormatEnumValue(value, typeof(WindowStyles));
			}
		#endregion

		}

		public GUIService(string productName, System.Reflection.Assembly primaryAssembly, string defaultWindowIconURL) : base(productName, primaryAssembly, defaultWindowIconURL)
		{
		}




		/// <summary>
		/// Stays null until EnableWindowWorkaroundEventCollection is called; nothing in this class
		/// trims it.
		/// </summary>
		internal List<string> WindowWorkaroundLog;

		/// <summary>
		/// The null check makes repeated calls harmless: the handler is attached to OutputDebugLine
		/// only once, so lines are not recorded twice.
		/// </summary>
		public void EnableWindowWorkaroundEventCollection()
		{
			if (WindowWorkaroundLog == null)
			{
				WindowWorkaroundLog = new List<string>();
				OutputDebugLine += (l) => WindowWorkaroundLog.Add(l);
			}
		}

		/// <summary>
		/// Lets the host override the owner chosen for a popup; handlers receive the candidate
		/// windows and a default, and the answer is read back from the args' Window.
		/// </summary>
		public event EventHandler<LocateMainApplicationWindowEventArgs> LocateMainApplicationWindow;

		/// <summary>
		/// An exception from any handler is swallowed and yields IntPtr.Zero, which the caller
		/// treats as no suggestion and replaces with its own default.
		/// </summary>
		IntPtr DoLocateMainApplicationWindow(IntPtr[] visibleEnabledWindows, IntPtr biggestWindow)
		{
			try
			{
				var args = new LocateMainApplicationWindowEventArgs(visibleEnabledWindows, biggestWindow);
				LocateMainApplicationWindow?.Invoke(this, args);
				return args.Window;
			}
			catch
			{
				return IntPtr.Zero;
			}
		}

		/// <summary>
		/// Per-window wrapper created by CreateWindowWrapper; it hooks the WPF window's lifecycle
		/// events in the constructor and unhooks them when the window closes.
		/// </summary>
		class WindowMonitor : WindowWrapper
		{
			DispatcherTimer _ActivationCheckTimer;
			DateTime _ActivationTime;

			public WindowMonitor(PortableGUIService service, Window window) : base(service, window)
			{
				Window.SourceInitialized += OnWPFWindowShowing;
				Window.Closed += OnWPFWindowClosed;
				Window.Activated += _Window_Activated;
				Window.Deactivated += _Window_Deactivated;
				RegisterAsPending = true;
			}

			/// <summary>
			/// Works when no timer exists, and nulling the field makes a Tick that arrives late
			/// skip the foreground call.
			/// </summary>
			void StopTimer()
			{
				_ActivationCheckTimer?.Stop();
				_ActivationCheckTimer = null;
			}

			/// <summary>
			/// Runs once: if the window is still not the active window, it is forced to the
			/// foreground. The timer is then stopped whether or not that call worked, and interop
			/// errors are ignored.
			/// </summary>
			private void _ActivationCheckTimer_Tick(object sender, EventArgs e)
			{
			try
			{
				var hwnd = new System.Windows.Interop.WindowInteropHelper(Window);
				var AA = Win32Wrappers.GetActiveWindow();
				var delta = DateTime.Now - _ActivationTime;
				if (_ActivationCheckTimer != null && AA != hwnd.Handle)
					{
					Win32Wrappers.SetForegroundWindow(hwnd.Handle);
				}
			}
			catch
			{
			}
				StopTimer();
			}

			/// <summary>
			/// Records the last activation; deactivation resets it to the default DateTime.
			/// </summary>
			void _Window_Activated(object sender, EventArgs e)
			{
				_ActivationTime = DateTime.Now;
			}

			void _Window_Deactivated(object sender, EventArgs e)
			{
				_ActivationTime = new DateTime();
			}

			/// <summary>
			/// Chooses the owner window for a popup in stages, logging each decision.
			/// </summary>
			protected IntPtr DetermineTopLevelWindowUsingWin32API()
			{
				LogLine("Determining the top-level window to show a WPF popup...");
				var AA = Win32Wrappers.GetActiveWindow();
				if (AA != IntPtr.Zero)
				{
					// An active window with WS_EX_TOPMOST is passed over, and the search falls
					// through to enumerating the thread's windows.
					if ((Win32Wrappers.GetWindowLong(AA, Win32Wrappers.GWL_EXSTYLE).ToInt64() & Win32Wrappers.WS_EX_TOPMOST) == 0)
					{
						LogLine(string.Format("GetActiveWindow() returned {0:x}. Will use it.", AA.ToInt64()));
						return AA;
					}
				}

				var visibleEnabledWindows = new List<IntPtr>();
				// Only top-level windows of the calling thread are enumerated; returning true
				// keeps the enumeration going.
				Win32Wrappers.EnumThreadWindows(Win32Wrappers.GetCurrentThreadId(), (hwnd, _) =>
				{
					if (IsVisibleNonDisabledWindow(hwnd))
						visibleEnabledWindows.Add(hwnd);
					return true;
				}, IntPtr.Zero);
				// With one candidate there is nothing to choose. With none, the result is
				// IntPtr.Zero, because any host suggestion must be in the empty list and is
				// reverted.
				if (visibleEnabledWindows.Count == 1)
				{
					LogLine(string.Format("Found a single visible window that is not disabled({0:x}). Will use it.", visibleEnabledWindows[0].ToInt64()));
					return visibleEnabledWindows[0];
				}
				LogLine(string.Format("Found {0} visible windows. Analyzing...", visibleEnabledWindows.Count));

				long maxArea = 0;
				IntPtr biggestWindow = IntPtr.Zero;

				var realApplicationWindows = new List<IntPtr>();

				// Tracks the largest window by area and, separately, the windows with neither
				// caption bit set. A zero-area window is skipped entirely, including the caption
				// test. A window whose rectangle can't be read still gets the caption test.
				foreach (var hwnd in visibleEnabledWindows)
				{
					Win32Wrappers.Rect winRect;
					if (Win32Wrappers.GetWindowRect(hwnd, out winRect))
					{
						var area = winRect.Width * winRect.Height;
						if (area == 0)
							continue;
						if (area > maxArea)
						{
							maxArea = area;
							biggestWindow = hwnd;
						}
					}

					if ((Win32Wrappers.GetWindowLong(hwnd, Win32Wrappers.GWL_STYLE).ToInt64() & (long)Win32Wrappers.WindowStyles.WS_CAPTION) == 0)
						realApplicationWindows.Add(hwnd);
				}

				// Example: A is 800x600 with a caption and B is 300x200 without one. biggestWindow
				// is A (480000 > 60000), but B is the only caption-less window, so B becomes the
				// default. With two or more caption-less windows, the biggest window is used.
				var defaultWindow = biggestWindow;

				if (realApplicationWindows.Count == 1)
					defaultWindow = realApplicationWindows[0];

				var suggested = (this._Service as GUIService)?.DoLocateMainApplicationWindow(visibleEnabledWindows.ToArray(), defaultWindow) ?? IntPtr.Zero;

				LogLine(string.Format("GUI host suggests using {0:x}", suggested.ToInt64()));

				// A suggestion outside the enumerated candidates is discarded, so the host can
				// only choose among the visible, enabled windows of this thread.
				if(suggested != IntPtr.Zero && !visibleEnabledWindows.Contains(suggested))
				{
					LogLine("Suggested window is not included in the original list. Reverting...");
					suggested = IntPtr.Zero;
				}

				if(suggested == IntPtr.Zero)
				{
					LogLine(string.Format("Defaulting to {0:x}.", defaultWindow.ToInt64()));
					suggested = defaultWindow;
				}

				LogLine(string.Format("Will show the dialog on top of {0:x}.", suggested.ToInt64()));

				return suggested;
			}






			/// <summary>
			/// Only the Win32 mode does anything. An existing owner that is still visible and
			/// enabled is kept. Otherwise the computed window becomes the owner, and a failure
			/// while assigning it is ignored, leaving the owner unchanged.
			/// </summary>
			public void ApplyWorkaroundMode(WindowOrderWorkaroundMode mode)
			{
				if (mode == WindowOrderWorkaroundMode.Win32)
				{
					var hwnd = new WindowInteropHelper(Window);
					if (hwnd.Owner != IntPtr.Zero)
					{
						if (IsVisibleNonDisabledWindow(hwnd.Owner))
							return;
					}

					var owner = DetermineTopLevelWindowUsingWin32API();

					if (owner != IntPtr.Zero)
					{
						try
						{
							hwnd.Owner = owner;
						}
						catch
						{
						}
					}
				}
			}


			/// <summary>
			/// Reports the close to the base wrapper, then detaches every handler attached in the
			/// constructor and stops any pending activation check.
			/// </summary>
			private void OnWPFWindowClosed(object sender, EventArgs e)
			{
				ReportWindowClosed();
				Window.SourceInitialized -= OnWPFWindowShowing;
				Window.Closed -= OnWPFWindowClosed;
				Window.Activated -= _Window_Activated;
				Window.Deactivated -= _Window_Deactivated;
				StopTimer();
			}

			/// <summary>
			/// SourceInitialized fires once the HWND exists, so the timer starts only when there is
			/// a handle to compare. Any earlier timer is stopped first, so at most one is pending.
			/// </summary>
			private void OnWPFWindowShowing(object sender, EventArgs e)
			{
				ReportWindowShowing();
				StopTimer();
				_ActivationCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200), IsEnabled = true };
				_ActivationCheckTimer.Tick += _ActivationCheckTimer_Tick;
			}
		}


		/// <summary>
		/// Masks both bits and compares the result with WS_VISIBLE alone, so this is true only when
		/// WS_VISIBLE is set and WS_DISABLED is clear.
		/// </summary>
		private static bool IsVisibleNonDisabledWindow(IntPtr hwnd)
		{
			if ((Win32Wrappers.GetWindowLong(hwnd, Win32Wrappers.GWL_STYLE).ToInt64() & (long)(Win32Wrappers.WindowStyles.WS_DISABLED | Win32Wrappers.WindowStyles.WS_VISIBLE))
				== (long)Win32Wrappers.WindowStyles.WS_VISIBLE)
				return true;
			return false;
		}

		/// <summary>
		/// Static entry point through the shared instance; it does nothing if that instance is not
		/// a GUIService or its wrapper is not a WindowMonitor.
		/// </summary>
		internal static void ApplyWindowOrderWorkaroundUsingDefaultService(Window window, WindowOrderWorkaroundMode mode)
		{
			((_Instance as GUIService)?.ProvideWindowMonitor(window) as WindowMonitor)?.ApplyWorkaroundMode(mode);
		}

		/// <summary>
		/// Both branches apply the Win32 workaround before delegating to the base, whenever the
		/// provided wrapper is a WindowMonitor.
		/// </summary>
		public override bool? ShowModalWindowSync(Window window)
		{

			if (window.Style != null)
			{
				var mode = WindowOrderWorkaround.GetWorkaroundMode(window);
				(ProvideWindowMonitor(window) as WindowMonitor)?.ApplyWorkaroundMode(WindowOrderWorkaroundMode.Win32);
			}
			else
				(ProvideWindowMonitor(window) as WindowMonitor)?.ApplyWorkaroundMode(WindowOrderWorkaroundMode.Win32);
			return base.ShowModalWindowSync(window);
		}

		/// <summary>
		/// Any attached workaround mode other than None vetoes the base class's decision to set an
		/// owner.
		/// </summary>
		protected override bool ShouldSetOwnerForWindow(Window wnd)
		{
			return base.ShouldSetOwnerForWindow(wnd) && WindowOrderWorkaround.GetWorkaroundMode(wnd) == WindowOrderWorkaroundMode.None;
		}

		/// <summary>
		/// The `as WindowMonitor` casts in this class find a monitor only for wrappers created
		/// here.
		/// </summary>
		protected override WindowWrapper CreateWindowWrapper(Window wnd)
		{
			return new WindowMonitor(this, wnd);
		}

		internal static void ReportException(Exception ex)
		{
			ReportExceptionStatic(ex);
		}

		internal static void LogException(Exception ex, string hint)
		{
			PortableGUIService.LogException(ex, hint);
		}

		public void LogWindowRelatedLine(string line)
		{
			LogLine(line);
		}

		/// <summary>
		/// The WinForms adapter always returns a value, so this fallback never yields null.
		/// </summary>
		public override CommonDialogResult? TryShowFallbackMessageBox(AdvancedMessageBoxRequest rq)
		{
			return WinformsAdapter.ShowWinformsMessageBox(rq);
		}

		public static void RegisterStickyResources(PortableGUIService service)
		{
			service.ThemingEngine.AddStickyResourceDictionary(typeof(GUIService).Assembly, "Styles/StickyStyles.xaml");
		}
	}
}
