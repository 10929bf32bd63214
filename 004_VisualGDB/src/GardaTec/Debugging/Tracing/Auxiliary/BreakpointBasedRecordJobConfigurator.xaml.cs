/*
 * Edits a breakpoint's recording job through a view model of switches and modes, and keeps three
 * things in sync: the Job styled property, the RecordedDepth styled property and the nested
 * ConfiguratorModel. When Job is set, ApplyJob unpacks it into the model. When RecordedDepth or
 * any model property changes, RebuildJob packs the model into a fresh job, which is then assigned
 * to Job. Each of the three sync paths runs inside a scope from the one shared _RecursionBreaker,
 * and works only when scope.Proceed is true, because each path writes values that would otherwise
 * start another path. The model folds several job flags into one switch plus one mode per group.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;

namespace GardaTec.Debugging.Tracing.Auxiliary
{
	/// <summary>
	/// Interaction logic for BreakpointBasedRecordJobConfigurator.xaml
	/// </summary>
	public partial class BreakpointBasedRecordJobConfigurator : UserControl
	{
		/// <summary>
		/// Two-way and null by default; ApplyJob shows a null job as the settings of a new
		/// RecordingJob.
		/// </summary>
		public static readonly StyledProperty<ZalmeZa.Debugging.BasicBreakpointConfiguration.RecordingJob> JobProperty = PortablePropertyFactory<ZalmeZa.Debugging.BasicBreakpointConfiguration.RecordingJob>.Register<BreakpointBasedRecordJobConfigurator>(nameof(Job), null, PortablePropertyFlags.IsTwoWay);
		public ConfiguratorModel Model { get; }
		/// <summary>
		/// Shared by the Job branch, the RecordedDepth branch and OnModelPropertyChanged, so a
		/// scope opened by one path is still open while the writes it makes reach the others.
		/// </summary>
		readonly RecursionBreaker _RecursionBreaker = new RecursionBreaker();
		public BreakpointBasedRecordJobConfigurator()
		{
			Model = new ConfiguratorModel();
			// Fills the model with a default job's settings before Model.PropertyChanged is
			// subscribed, so this first load neither rebuilds nor assigns Job.
			Model.ApplyJob(null);
			InitializeComponent();
			Model.PropertyChanged += OnModelPropertyChanged;
		}

		public ZalmeZa.Debugging.BasicBreakpointConfiguration.RecordingJob Job
		{
			get => JobProperty.GetValue(this);
			set => JobProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<int> RecordedDepthProperty = PortablePropertyFactory<int>.Register<BreakpointBasedRecordJobConfigurator>(nameof(RecordedDepth), 0, PortablePropertyFlags.IsTwoWay);
		public int RecordedDepth
		{
			get => RecordedDepthProperty.GetValue(this);
			set => RecordedDepthProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<string[]> WatchSheetNamesProperty = PortablePropertyFactory<string[]>.Register<BreakpointBasedRecordJobConfigurator>(nameof(WatchSheetNames), null, PortablePropertyFlags.None);

		public string[] WatchSheetNames
		{
			get => WatchSheetNamesProperty.GetValue(this);
			set => WatchSheetNamesProperty.SetValue(this, value);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (JobProperty.MatchesProperty(e.Property))
			{
				// Job was set from outside. Without the guard, each model property changed by
				// ApplyJob would reach OnModelPropertyChanged and assign a rebuilt Job, which
				// would come back into this method.
				using (var scope = _RecursionBreaker.EnsureNotRunningAlready())
				{
					if (scope.Proceed)
					{
						Model.ApplyJob(Job);
						RecordedDepth = Model.RecordedDepth;
					}
				}
			}
			else if (RecordedDepthProperty.MatchesProperty(e.Property))
			{
				using (var scope = _RecursionBreaker.EnsureNotRunningAlready())
				{
					if (scope.Proceed)
					{
						// Stores the depth in the model and then rebuilds Job so the job carries
						// it; the model's RecordedDepth notification raised here arrives while
						// this scope is still open.
						Model.RecordedDepth = RecordedDepth;
						Job = Model.RebuildJob();
					}
				}
			}
		}

		void OnModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Any model change produces a whole new job object rather than an edit of the current
			// one.
			using (var scope = _RecursionBreaker.EnsureNotRunningAlready())
			{
				if (scope.Proceed)
				{
					// Only the depth is mirrored to a styled property; every other setting reaches
					// the outside only through Job.
					if (e.PropertyName == nameof(ConfiguratorModel.RecordedDepth))
					{
						RecordedDepth = Model.RecordedDepth;
					}
					Job = Model.RebuildJob();
				}
			}
		}

		public class ConfiguratorModel : ObservableBase
		{
			/// <summary>
			/// Each mode maps to a growing set of job flags: TopLevelFrameOnly sets RecordLocals,
			/// StoppingThreadOnly adds RecordUpwardLocals, and AllThreads adds
			/// RecordAllThreadLocals.
			/// </summary>
			public enum LocalsRecordModeEnum
			{
				[DisplayText("Top-level Frame Only")]
				TopLevelFrameOnly,
				[DisplayText("Stopping Thread Only")]
				StoppingThreadOnly,
				[DisplayText("All Threads")]
				AllThreads
			}

			/// <summary>
			/// AllThreads maps to RecordAllThreads plus RecordOtherThreadFrames; with
			/// CallerThreadOnly, RebuildJob sets RecordMainThreadFrames alone.
			/// </summary>
			public enum StackFrameRecordModeEnum
			{
				[DisplayText("Caller Thread Only")]
				CallerThreadOnly,
				[DisplayText("All Threads")]
				AllThreads
			}

			bool _RecordStackFrames;

			public bool RecordStackFrames
			{
				get => _RecordStackFrames;
				set
				{
					// Each setter returns early on an unchanged value, so no PropertyChanged is
					// raised and Job is not rebuilt for a no-op assignment.
					if (_RecordStackFrames == value)
						return;
					_RecordStackFrames = value;
					OnPropertyChanged(nameof(RecordStackFrames));
				}
			}

			StackFrameRecordModeEnum _StackFrameMode;

			public StackFrameRecordModeEnum StackFrameMode
			{
				get => _StackFrameMode;
				set
				{
					if (_StackFrameMode == value)
						return;
					_StackFrameMode = value;
					OnPropertyChanged(nameof(StackFrameMode));
				}
			}

			bool _RecordLocals;

			public bool RecordLocals
			{
				get => _RecordLocals;
				set
				{
					if (_RecordLocals == value)
						return;
					_RecordLocals = value;
					OnPropertyChanged(nameof(RecordLocals));
				}
			}

			LocalsRecordModeEnum _LocalsRecordMode;

			public LocalsRecordModeEnum LocalsRecordMode
			{
				get => _LocalsRecordMode;
				set
				{
					if (_LocalsRecordMode == value)
						return;
					_LocalsRecordMode = value;
					OnPropertyChanged(nameof(LocalsRecordMode));
				}
			}

			bool _RecordCPURegisters;

			public bool RecordCPURegisters
			{
				get => _RecordCPURegisters;
				set
				{
					if (_RecordCPURegisters == value)
						return;
					_RecordCPURegisters = value;
					OnPropertyChanged(nameof(RecordCPURegisters));
				}
			}

			bool _RecordSuggestedWatches;

			public bool RecordSuggestedWatches
			{
				get => _RecordSuggestedWatches;
				set
				{
					if (_RecordSuggestedWatches == value)
						return;
					_RecordSuggestedWatches = value;
					OnPropertyChanged(nameof(RecordSuggestedWatches));
				}
			}
			bool _UseWatchSheet;

			public bool UseWatchSheet
			{
				get => _UseWatchSheet;
				set
				{
					if (_UseWatchSheet == value)
						return;
					_UseWatchSheet = value;
					OnPropertyChanged(nameof(UseWatchSheet));
				}
			}
			/// <summary>
			/// Kept even while UseWatchSheet is off; RebuildJob copies it to the job only when
			/// UseWatchSheet is true.
			/// </summary>
			string _RecordedExpressionSheet;

			public string RecordedExpressionSheet
			{
				get => _RecordedExpressionSheet;
				set
				{
					if (_RecordedExpressionSheet == value)
						return;
					_RecordedExpressionSheet = value;
					OnPropertyChanged(nameof(RecordedExpressionSheet));
				}
			}

			bool _RecordAdditionalExpressions;

			public bool RecordAdditionalExpressions
			{
				get => _RecordAdditionalExpressions;
				set
				{
					if (_RecordAdditionalExpressions == value)
						return;
					_RecordAdditionalExpressions = value;
					OnPropertyChanged(nameof(RecordAdditionalExpressions));
				}
			}

			/// <summary>
			/// Holds one expression per line, joined by ApplyJob and split again by RebuildJob.
			/// </summary>
			string _AdditionalExpressionsText;

			public string AdditionalExpressionsText
			{
				get => _AdditionalExpressionsText;
				set
				{
					if (_AdditionalExpressionsText == value)
						return;
					_AdditionalExpressionsText = value;
					OnPropertyChanged(nameof(AdditionalExpressionsText));
				}
			}

			bool _ResumeAfterRecording;

			public bool ResumeAfterRecording
			{
				get => _ResumeAfterRecording;
				set
				{
					if (_ResumeAfterRecording == value)
						return;
					_ResumeAfterRecording = value;
					OnPropertyChanged(nameof(ResumeAfterRecording));
				}
			}

			int _RecordedDepth;

			public int RecordedDepth
			{
				get => _RecordedDepth;
				set
				{
					if (_RecordedDepth == value)
						return;
					_RecordedDepth = value;
					OnPropertyChanged(nameof(RecordedDepth));
				}
			}

			public void ApplyJob(ZalmeZa.Debugging.BasicBreakpointConfiguration.RecordingJob job)
			{
				// A null job is replaced by a default one, so every model property is still
				// assigned from known values.
				if (job == null)
					job = new ZalmeZa.Debugging.BasicBreakpointConfiguration.RecordingJob();

				// Stack recording is on if either flag is set, and RecordAllThreads alone decides
				// the mode. Example: RecordMainThreadFrames false with RecordAllThreads true gives
				// the switch on and the AllThreads mode.
				RecordStackFrames = job.RecordMainThreadFrames || job.RecordAllThreads;
				StackFrameMode = job.RecordAllThreads ? StackFrameRecordModeEnum.AllThreads : StackFrameRecordModeEnum.CallerThreadOnly;

				RecordLocals = job.RecordLocals || job.RecordUpwardLocals || job.RecordAllThreadLocals;

				// The widest flag wins. RecordAllThreadLocals gives AllThreads even when
				// RecordUpwardLocals is also set, which matches the cumulative flags RebuildJob
				// writes.
				if (job.RecordAllThreadLocals)
					LocalsRecordMode = LocalsRecordModeEnum.AllThreads;
				else if (job.RecordUpwardLocals)
					LocalsRecordMode = LocalsRecordModeEnum.StoppingThreadOnly;
				else
					LocalsRecordMode = LocalsRecordModeEnum.TopLevelFrameOnly;

				RecordCPURegisters = job.RecordCPURegisters;
				RecordSuggestedWatches = job.RecordSuggestedWatches;
				// A null or empty sheet name turns the watch sheet off, while the name itself is
				// still copied as it is.
				UseWatchSheet = !string.IsNullOrEmpty(job.RecordedExpressionSheet);
				RecordedExpressionSheet = job.RecordedExpressionSheet;

				RecordAdditionalExpressions = job.AdditionalExpressions != null && job.AdditionalExpressions.Length > 0;
				// Each expression is shown by its Original text, one per line. With null
				// expressions the text is empty and the switch is off; an empty array also leaves
				// the switch off.
				AdditionalExpressionsText = job.AdditionalExpressions != null ? string.Join("\n", job.AdditionalExpressions.ArraySelect(e => e.Original)) : string.Empty;

				ResumeAfterRecording = job.ResumeAfterRecording;
				RecordedDepth = job.DataRecordingDepth;
			}

			public ZalmeZa.Debugging.BasicBreakpointConfiguration.RecordingJob RebuildJob()
			{
				// Starts from a new job, so a group that is switched off is not written and keeps
				// the RecordingJob default.
				ZalmeZa.Debugging.BasicBreakpointConfiguration.RecordingJob job = new ZalmeZa.Debugging.BasicBreakpointConfiguration.RecordingJob();
				if (RecordStackFrames)
				{
					// Main-thread frames are recorded whenever stack recording is on; other-thread
					// frames follow RecordAllThreads.
					job.RecordMainThreadFrames = true;
					job.RecordAllThreads = StackFrameMode == StackFrameRecordModeEnum.AllThreads;
					job.RecordOtherThreadFrames = job.RecordAllThreads;
				}

				if (RecordLocals)
				{
					switch (LocalsRecordMode)
					{
						case LocalsRecordModeEnum.TopLevelFrameOnly:
							job.RecordLocals = true;
							break;
						case LocalsRecordModeEnum.StoppingThreadOnly:
							job.RecordLocals = job.RecordUpwardLocals = true;
							break;
						case LocalsRecordModeEnum.AllThreads:
							job.RecordLocals = job.RecordUpwardLocals = job.RecordAllThreadLocals = true;
							break;
					}
				}

				job.RecordCPURegisters = RecordCPURegisters;
				job.RecordSuggestedWatches = RecordSuggestedWatches;
				// The sheet name becomes null while the watch sheet is off, even if the model
				// still holds a name.
				job.RecordedExpressionSheet = UseWatchSheet ? RecordedExpressionSheet : null;

				if (RecordAdditionalExpressions && !string.IsNullOrEmpty(AdditionalExpressionsText))
				{
					// Lines are trimmed and blank ones dropped. Example: "a\n\n  b " gives the two
					// expressions "a" and "b"; Trim also removes a trailing "\r".
					job.AdditionalExpressions = AdditionalExpressionsText.Split('\n')
						.Select(l => l.Trim())
						.Where(l => !string.IsNullOrEmpty(l))
						.Select(l => new LocalizedString(l))
						.ToArray();
				}

				job.ResumeAfterRecording = ResumeAfterRecording;
				// The depth is copied regardless of which recording groups are enabled.
				job.DataRecordingDepth = RecordedDepth;
				return job;
			}
		}
	}
}
