/*
 * Three small dialogs built in code: a notice about the hidden menu with a checkbox that the
 * caller reads afterwards, an About box with the program's name and version, and a tool window
 * that replays a recorded log into a terminal. In the replay window, Step, All and a timer all
 * advance one count of sent characters through Feed, which clamps the count to the rest of the
 * log.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ManagedLibSSH2.Terminal;

namespace DravidorWindowsIntegration
{
	/// <summary>
	/// Tells how to get the menu and headers back in minimalistic mode.
	/// </summary>
	public class MinimalisticModeWarning : Form
	{
		readonly CheckBox _DontShow = new CheckBox { Text = "Do not show this warning again", AutoSize = true, Dock = DockStyle.Bottom };

		public MinimalisticModeWarning()
		{
			Text = "Minimalistic mode";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(420, 140);
			MaximizeBox = MinimizeBox = false;
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
			// The Fill label is added first because WinForms docks controls in reverse order of
			// adding: the OK button, added last, takes the bottom edge, the checkbox goes above
			// it, and the label gets what is left.
			Controls.Add(new Label
			{
				Text = "The main menu, the status bar and the tab headers are now hidden. Move the mouse pointer near the top edge of the window to show the menu, or near the edge where the headers are docked to show them.",
				Dock = DockStyle.Fill,
				Padding = new Padding(8),
			});
			Controls.Add(_DontShow);
			Controls.Add(ok);
			AcceptButton = ok;
		}

		public bool DontShowThisWarningAnymore => _DontShow.Checked;
	}

	/// <summary>
	/// The program's name and version.
	/// </summary>
	public class AboutForm : Form
	{
		public AboutForm()
		{
			// GetEntryAssembly can be null when the process was not started by a managed program,
			// so this library's own assembly is used instead.
			var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			Text = "About";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(320, 110);
			MaximizeBox = MinimizeBox = false;
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
			Controls.Add(new Label
			{
				Text = assembly.GetName().Name + " " + assembly.GetName().Version + "\r\nA tabbed SSH terminal with file transfers and remote file editing.",
				Dock = DockStyle.Fill,
				TextAlign = ContentAlignment.MiddleCenter,
			});
			Controls.Add(ok);
			AcceptButton = ok;
		}
	}

	/// <summary>
	/// Plays a recorded terminal log back into a terminal, block by block or all at once.
	/// </summary>
	public class LogReplayForm : Form
	{
		readonly string _Log;
		readonly TerminalEmulatorControl _Terminal;
		/// <summary>
		/// A Windows Forms timer, so Tick and Feed run on the window's thread; each 50 ms tick
		/// sends as many characters as the speed bar shows, e.g. 10 per tick is 200 per second.
		/// </summary>
		readonly Timer _Timer = new Timer { Interval = 50 };
		readonly TrackBar _Speed = new TrackBar { Minimum = 1, Maximum = 100, Value = 10, Dock = DockStyle.Top, TickStyle = TickStyle.None };
		readonly Label _Position = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 20 };
		/// <summary>
		/// Characters of _Log already sent to the terminal; only Feed advances it.
		/// </summary>
		int _Done;

		public LogReplayForm(string log, TerminalEmulatorControl terminal)
		{
			_Log = log ?? "";
			_Terminal = terminal;
			Text = "Replay log";
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ClientSize = new Size(320, 110);
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
			var play = new Button { Text = "Play" };
			var step = new Button { Text = "Step" };
			var all = new Button { Text = "All" };
			play.Click += (s, e) => _Timer.Enabled = !_Timer.Enabled;
			step.Click += (s, e) => Feed(_Speed.Value);
			// Sends everything not yet replayed, since Feed clamps the count to the remainder.
			all.Click += (s, e) => Feed(_Log.Length);
			buttons.Controls.AddRange(new Control[] { play, step, all });
			Controls.Add(buttons);
			Controls.Add(_Position);
			Controls.Add(_Speed);
			_Timer.Tick += (s, e) => Feed(_Speed.Value);
			UpdatePosition();
		}

		/// <summary>
		/// Sends the next characters of the log to the terminal.
		/// </summary>
		void Feed(int count)
		{
			// Example: a 25-character log at speed 10 goes 10, 10, 5, then 0, which stops the
			// timer.
			count = Math.Min(count, _Log.Length - _Done);
			if (count <= 0)
			{
				_Timer.Enabled = false;
				return;
			}
			_Terminal.AppendText(_Log.Substring(_Done, count));
			_Done += count;
			UpdatePosition();
		}

		void UpdatePosition() => _Position.Text = string.Format("{0} of {1} characters replayed", _Done, _Log.Length);

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			_Timer.Dispose();
			base.OnFormClosed(e);
		}
	}
}
