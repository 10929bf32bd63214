/*
 * A hover button that opens a popup showing a StepComment and remembers the popup's size in
 * timeline preferences. OnPropertyChanged copies Annotation and TokenColors into ControllerImpl,
 * and turns PreferencesEngine into a writable GlobalTimelinePreferences source. ControllerImpl
 * applies the stored size when the popup opens and saves the current size when it closes.
 * Reference clicks reaching StructuredTraceCommentViewer_ReferenceClicked are raised again with
 * this button as sender.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GardaTec.Debugging.Tracing.ToolWindows;
using GardaTec.Editor;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Theming;

namespace GardaTec.Debugging.Tracing.Auxiliary
{
	/// <summary>
	/// Interaction logic for TraceAnnotationHoverButton.xaml
	/// </summary>
	public partial class TraceAnnotationHoverButton : UserControl
	{
		public static readonly StyledProperty<StepComment> AnnotationProperty = PortablePropertyFactory<StepComment>.Register<TraceAnnotationHoverButton>(nameof(Annotation));
		public static readonly StyledProperty<PreferenceStore> PreferencesEngineProperty = PortablePropertyFactory<PreferenceStore>.Register<TraceAnnotationHoverButton>(nameof(PreferencesEngine), null);
		public event EventHandler<ReferenceClickedEventArgs> ReferenceClicked;
		public StepComment Annotation
		{
			get => AnnotationProperty.GetValue(this);
			set => AnnotationProperty.SetValue(this, value);
		}

		public PreferenceStore PreferencesEngine
		{
			get => PreferencesEngineProperty.GetValue(this);
			set => PreferencesEngineProperty.SetValue(this, value);
		}
		public static readonly StyledProperty<IEnumColorManager> TokenColorsProperty = PortablePropertyFactory<IEnumColorManager>.Register<TraceAnnotationHoverButton>(nameof(TokenColors), null);

		public IEnumColorManager TokenColors
		{
			get => TokenColorsProperty.GetValue(this);
			set => TokenColorsProperty.SetValue(this, value);
		}

		public class ControllerImpl : ObservableBase
		{
			/// <summary>
			/// The owning control, whose popup element is sized on open and read on close.
			/// </summary>
			readonly TraceAnnotationHoverButton _Control;

			bool _IsPopupOpen;

			public bool IsPopupOpen
			{
				get => _IsPopupOpen;
				set
				{
					// The side effects run on every assignment, because nothing checks for an
					// unchanged value.
					if (value)
					{
						// LoadedComment is taken from the annotation on the first open only; while
						// it is non-null, later Annotation changes do not replace it.
						if (LoadedComment == null)
							LoadedComment = _Annotation;
						// Without a preference source, the defaults of a new
						// GlobalTimelinePreferences are used. Sizes below 100 are raised to 100; a
						// stored width of 40, for example, opens at 100.
						var prefs = Preferences?.Current ?? new GlobalTimelinePreferences();
						_Control.popup.Width = Math.Max(100, prefs.CommentPopupWidth);
						_Control.popup.Height = Math.Max(100, prefs.CommentPopupHeight);
					}
					else if (Preferences != null)
					{
						// On close, the current size is written into the fetched preferences,
						// truncated to int (312.8 becomes 312), and then Reset is called. With no
						// preference source nothing is written.
						var prefs = Preferences.Fetch();
						prefs.CommentPopupWidth = (int)_Control.popup.Width;
						prefs.CommentPopupHeight = (int)_Control.popup.Height;
						Preferences.Reset();
					}
					// The field is updated after the size work, so the popup is already sized when
					// IsPopupOpen listeners are notified.
					_IsPopupOpen = value;
					OnPropertyChanged(nameof(IsPopupOpen));
				}
			}
			public ControllerImpl(TraceAnnotationHoverButton control)
			{
				_Control = control;
			}

			StepComment _LoadedComment;

			public StepComment LoadedComment
			{
				get => _LoadedComment;
				private set { _LoadedComment = value; OnPropertyChanged(nameof(LoadedComment)); }
			}

			StepComment _Annotation;

			public StepComment Annotation
			{
				get => _Annotation;
				set { _Annotation = value; OnPropertyChanged(nameof(Annotation)); }
			}

			IEnumColorManager _TokenColors;

			public IEnumColorManager TokenColors
			{
				get => _TokenColors;
				set { _TokenColors = value; OnPropertyChanged(nameof(TokenColors)); }
			}

			internal IWritableValueSource<GlobalTimelinePreferences> Preferences { get; set; }
		}


		public ControllerImpl Controller { get; }
		public TraceAnnotationHoverButton()
		{
			// Created before InitializeComponent, so Controller is already non-null while the XAML
			// is loaded.
			Controller = new ControllerImpl(this);

			InitializeComponent();
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (AnnotationProperty.MatchesProperty(e.Property))
			{
				Controller.Annotation = Annotation;
			}
			else if (PreferencesEngineProperty.MatchesProperty(e.Property))
			{
				// An engine that is null or not an IChunkFactory leaves Preferences null. The
				// popup then opens at default sizes and closing stores nothing.
				Controller.Preferences = (PreferencesEngine as IChunkFactory)?.CreateChunk<GlobalTimelinePreferences>();
			}
			else if (TokenColorsProperty.MatchesProperty(e.Property))
			{
				Controller.TokenColors = TokenColors;
			}
		}

		private void StructuredTraceCommentViewer_ReferenceClicked(object sender, ReferenceClickedEventArgs e)
		{
			// Raised again with this button as sender.
			ReferenceClicked?.Invoke(this, e);
		}
	}
}
