// Stand-in for the live profiler view: the embedded profiler's backend and sample stream are in no
// part, so this window counts the functions in which the session stopped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace VisualGDB.VSPackage
{
	/// <summary>
	/// The Live Profiling window of a debug session whose subsystem profiles (AddIn starts it when
	/// such a session starts): the functions that the target was found in each time it stopped,
	/// with how many times, the most frequent first. Reset clears the counts; a new session starts
	/// from none.
	/// </summary>
	public class ProfilerModel : ToolWindowModel
	{
		readonly Label _State = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 36 };
		readonly ListView _Functions = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
		readonly Button _Reset = new Button { Dock = DockStyle.Bottom, Text = "Reset" };
		readonly Dictionary<string, int> _Samples = new Dictionary<string, int>();
		readonly object _Lock = new object();
		GdbCompletionHost _Session;
		int _TotalSamples;

		public ProfilerModel()
		{
			Text = "Live Profiling";
			_Functions.Columns.Add("Function", 300);
			_Functions.Columns.Add("Samples", 80);
			_Functions.Columns.Add("%", 60);
			_Reset.Click += (s, e) => Reset();
			Controls.Add(_Functions);
			Controls.Add(_Reset);
			Controls.Add(_State);
			_State.Text = "No debug session with profiling is running.";
		}

		/// <summary>
		/// Follows the session that started: every stop of the target counts one sample for the
		/// function it stopped in.
		/// </summary>
		public void StartSession(GdbCompletionHost session)
		{
			if (_Session?.Session != null)
			{
				_Session.Session.StopReceived -= OnStopReceived;
				_Session.Session.SessionEnded -= OnSessionEnded;
			}

			_Session = session;
			lock (_Lock)
			{
				_Samples.Clear();
				_TotalSamples = 0;
			}
			if (session?.Session != null)
			{
				session.Session.StopReceived += OnStopReceived;
				session.Session.SessionEnded += OnSessionEnded;
			}
			ShowSamples(session == null ? "No debug session with profiling is running." : "Profiling the debug session.");
		}

		void OnStopReceived(ResponseSession session, ItemEventArgs args)
		{
			string function = string.IsNullOrEmpty(args?.Function) ? "(unknown)" : args.Function;
			lock (_Lock)
			{
				_Samples.TryGetValue(function, out int count);
				_Samples[function] = count + 1;
				_TotalSamples++;
			}
			ShowSamples("Profiling the debug session.");
		}

		void OnSessionEnded(ResponseSession session)
		{
			session.StopReceived -= OnStopReceived;
			session.SessionEnded -= OnSessionEnded;
			ShowSamples("The debug session has ended; its samples are shown.");
		}

		void Reset()
		{
			lock (_Lock)
			{
				_Samples.Clear();
				_TotalSamples = 0;
			}
			ShowSamples(null);
		}

		void ShowSamples(string state)
		{
			KeyValuePair<string, int>[] samples;
			int total;
			lock (_Lock)
			{
				samples = _Samples.OrderByDescending(s => s.Value).ThenBy(s => s.Key, StringComparer.Ordinal).ToArray();
				total = _TotalSamples;
			}

			Action show = () =>
			{
				if (state != null)
					_State.Text = state;
				_Functions.BeginUpdate();
				_Functions.Items.Clear();
				foreach (var sample in samples)
					_Functions.Items.Add(new ListViewItem(new[] { sample.Key, sample.Value.ToString(), (sample.Value * 100.0 / total).ToString("0.0") }));
				_Functions.EndUpdate();
			};

			if (IsHandleCreated && InvokeRequired)
				BeginInvoke(show);
			else
				show();
		}
	}
}
