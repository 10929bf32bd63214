/*
 * A WPF terminal presenter that colors itself from device-terminal color settings and the
 * connection state, and can show a side bar with each line's receive time. ApplyColors builds a
 * brush cache, and CreateDeviceBrushes returns it in place of the base brushes. ApplyColors then
 * resets cached brushes and reapplies the background and foreground through
 * UpdateColorsFromConnectionState. Changing IsConnected reruns only that last step, which also
 * hides the cursor while disconnected. The timing bar reads each line's attributes from the
 * adapter and formats them with TimingLabelFormat.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;
using Dravidor.GUI.Portable.Converters;
using Dravidor.GUI.Portable.Theming;
using ZalmeZa.Editor;
using ZalmeZa.Terminal.LowLevel;
using VisualTTY.DeviceTerminal;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GardaTec.Terminal
{
	public class AdvancedTerminalPresenter : TerminalPresenter
	{
		/// <summary>
		/// Used both for each line's label and for sizing the timing bar, whose width comes from
		/// formatting the current time with this pattern.
		/// </summary>
		public string TimingLabelFormat { get; set; } = "HH:mm:ss";
		bool _IsConnected;
		TimingBar _TimingBar;
		DeviceTerminalBrushCache _DeviceBrushCache;

		public AdvancedTerminalPresenter()
		{
			AlwaysNeedsLineAttributes = true;
			// Builds the brush cache from the default colors right away, so CreateDeviceBrushes
			// has a cache from the moment the presenter exists.
			ApplyColors(new DeviceTerminalSettings().Colors);
		}

		public string Text => _Adapter.AllText;
		public bool IsConnected
		{
			get => _IsConnected;
			set
			{
				// Skips the color update when the state does not change.
				if (value == _IsConnected)
					return;
				_IsConnected = value;
				UpdateColorsFromConnectionState();
			}
		}

		public bool ShowTimingBar
		{
			// Whether the bar object exists is the only record of this setting; there is no
			// separate flag.
			get => _TimingBar != null;
			set
			{
				if (value == ShowTimingBar)
					return;
				if (value)
				{
					_TimingBar = new TimingBar(this);
					AddEditorBar(_TimingBar, false);
				}
				else
				{
					RemoveEditorBar(_TimingBar);
					_TimingBar = null;
				}
			}
		}

		private void UpdateColorsFromConnectionState()
		{
			_Adapter.HideCursor = !_IsConnected;
			// When no brush collection is provided, only the cursor visibility changes.
			var bb = ProvideDeviceTerminalBrushes();
			if (bb != null)
			{
				// While disconnected only the background switches to the Disconnected color; the
				// text keeps the Text color.
				Background = bb.GetBrush(_IsConnected ? DeviceTerminalColor.Background : DeviceTerminalColor.Disconnected);
				Foreground = bb.GetBrush(DeviceTerminalColor.Text);
			}
		}

		protected override IEnumColorCollection<DeviceTerminalColor> CreateDeviceBrushes() => _DeviceBrushCache ?? base.CreateDeviceBrushes();

		public void ApplyColors(DeviceTerminalSettings.TerminalColors colors)
		{
			_DeviceBrushCache = new DeviceTerminalBrushCache(colors);
			var hc = colors.SelectionHighlight;
			// A fully transparent highlight counts as unset and falls back to the default color,
			// so the selection never becomes invisible.
			if (hc.Alpha == 0)
				hc = DeviceTerminalSettings.DefaultSelectionHighlightColor;
			
			_ThemeOverrides.TextHighlight = hc.ToWPFBrush();
			// The new cache is stored before this reset and the connection-state update, so
			// CreateDeviceBrushes, which returns it, supplies the new colors.
			ResetBrushCache();
			UpdateColorsFromConnectionState();
			InvalidateAfterColorsChanged();
		}

		class TimingBar : LineTextBar
		{
			readonly AdvancedTerminalPresenter _Terminal;

			public TimingBar(AdvancedTerminalPresenter terminal) : base(terminal)
			{
				_Terminal = terminal;
			}

			const double ExtraPadding = 4;

			/// <summary>
			/// Assumes every label is as long as the current time formatted. For example,
			/// "HH:mm:ss" always gives 8 characters.
			/// </summary>
			protected override int MaxTextWidthInCharacters => DateTime.Now.ToString(_Terminal.TimingLabelFormat).Length;
			protected override Size MeasureOverride(Size availableSize)
			{
				// Adds 4 units of room on the right for the separator line drawn in OnRender.
				var size = base.MeasureOverride(availableSize);
				return new Size(size.Width + ExtraPadding, size.Height);
			}

			protected override string GetLineText(ILineLayoutBuildingContext ctx)
			{
				if (ctx.Line is DocumentLine dl)
				{
					var attrs = _Terminal._Adapter.GetAttributesForDocumentLine(dl.LineNumber);
					// A default DateTime means the line has no receive time, so its label is left
					// blank.
					if(attrs.ReceiveTime == default)
						return null;
					return attrs.ReceiveTime.ToString(_Terminal.TimingLabelFormat);
				}
				return null;
			}

			protected override void OnRender(DrawingContext drawingContext)
			{
				base.OnRender(drawingContext);
				// Draws a 1-wide line ExtraPadding plus 0.5 in from the right edge; the half-unit
				// offset centers the pen on a pixel. For example, a bar 60 wide gets its line at x
				// = 55.5.
				drawingContext.DrawVerticalLine(new Pen(_Editor.Foreground, 1), this.GetActualWidth() - ExtraPadding - 0.5, 0, this.GetActualHeight());
			}
		}

		class DeviceTerminalBrushCache : IEnumColorCollection<DeviceTerminalColor>
		{
			private readonly SolidColorBrush _Background;
			private readonly SolidColorBrush _Disconnected;
			private readonly SolidColorBrush _Text;
			private readonly SolidColorBrush _Echo;
			private readonly SolidColorBrush _Inactive;

			public DeviceTerminalBrushCache(DeviceTerminalSettings.TerminalColors colors)
			{
				_Background = colors.Background.ToWPFBrush();
				_Disconnected = colors.Disconnected.ToWPFBrush();
				_Text = colors.Text.ToWPFBrush();
				_Echo = colors.Echo.ToWPFBrush();
				_Inactive = colors.Inactive.ToWPFBrush();
			}

			public Brush GetBrush(DeviceTerminalColor value)
			{
				// GrayedOutText maps to the Inactive brush. Any value not listed returns null.
				switch(value)
				{
					case DeviceTerminalColor.Background:
						return _Background;
					case DeviceTerminalColor.Disconnected:
						return _Disconnected;
					case DeviceTerminalColor.Text:
						return _Text;
					case DeviceTerminalColor.Echo:
						return _Echo;
					case DeviceTerminalColor.GrayedOutText:
						return _Inactive;
					default:
						return null;
				}
			}
		}
	}

	public static class TerminalColorConverters
	{
		public static Color ToWPFColor(this DeviceTerminalSettings.ColorWrapper wrapper) => Color.FromArgb((byte)wrapper.Alpha, (byte)wrapper.Red, (byte)wrapper.Green, (byte)wrapper.Blue);
		public static SolidColorBrush ToWPFBrush(this DeviceTerminalSettings.ColorWrapper wrapper) => new SolidColorBrush(wrapper.ToWPFColor());
	}
}
