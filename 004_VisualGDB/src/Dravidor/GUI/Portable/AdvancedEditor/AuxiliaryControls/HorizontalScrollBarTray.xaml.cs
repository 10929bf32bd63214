/*
 * Builds the editor's bottom bar: a XAML control around a scroll bar, plus a model that shows the
 * caret coordinates and selection size and offers choices of line ending and indent style. The
 * model raises a change notification only when a value really changes. A choice made through
 * SelectedLineEnding or SelectedIndentStyle updates the choice list first, then stores the
 * selection, then asks the editor through RequestLineClassChange to apply the option's
 * ContentKind. Each list keeps two fixed options; an option not in the list is added as a third,
 * and that third entry is removed again when a fixed option is chosen.
 */
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using System.Linq;
using System.Windows.Controls;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
	public partial class HorizontalScrollBarTray : UserControl, IHorizontalScrollBarTray, IAdvancedEditorBar
	{
		public HorizontalScrollBarTray(ModelImpl model)
		{
			// Model is set before InitializeComponent, so it already exists while the markup
			// loads.
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model{ get; }
		public System.Windows.FrameworkElement Control => this;
		public PortableDirection Edge => PortableDirection.Bottom;
		public int Order => 0;
		AdvancedScrollBar IHorizontalScrollBarTray.Bar => bar;
		public bool ShouldShow { set { this.SetVisibilityPortable(value); } }

		public class ModelImpl : ObservableBase
		{
			AdvancedEditorPresenter _Editor;

			public ModelImpl(AdvancedEditorPresenter editor)
			{
				_Editor = editor;
			}

			string _CurrentCoordinates;

			public LineClassOption[] LineEndings
			{
				get;
				private set;
			} = new LineClassOption[]
			{
				new LineClassOption("CRLF", ContentKind.CarriageReturnLineFeed),
				new LineClassOption("LF", ContentKind.LineFeed),
			};

			public LineClassOption[] IndentStyles
			{
				get;
				private set;
			} = new LineClassOption[]
			{
				new LineClassOption("TAB", ContentKind.Tabs),
				new LineClassOption("SPC", ContentKind.Spaces),
			};

			public string CurrentCoordinates
			{
				get { return _CurrentCoordinates; }
				set
				{
					if (value == _CurrentCoordinates)
						return;
					_CurrentCoordinates = value;
					OnPropertyChanged(nameof(CurrentCoordinates));
				}
			}

			string _SelectionSize;

			public string SelectionSize
			{
				get { return _SelectionSize; }
				set
				{
					if (value == _SelectionSize)
						return;
					_SelectionSize = value;
					OnPropertyChanged(nameof(SelectionSize));
				}
			}

		    public class LineClassOption
		    {
		        public readonly ContentKind Type;

		        /// <summary>
		        /// Type defaults to Unknown, so an option built from text alone carries no concrete
		        /// line class.
		        /// </summary>
		        public LineClassOption(string text, ContentKind type = ContentKind.Unknown, string warning = null)
		        {
		            Text = text;
		            Type = type;
		            Warning = warning;
		        }

		        public string Text { get; }
		        public string Warning { get; }
		        /// <summary>
		        /// List controls show Text for each option.
		        /// </summary>
		        public override string ToString() => Text;

		        public LineClassOption CloneWithWarning(string warning)
		        {
		            // The clone keeps the text but has Unknown type and is a new instance. Because
		            // options are matched by reference, the update methods treat it as a new third
		            // entry.
		            return new LineClassOption(Text, ContentKind.Unknown, warning);
		        }
		    }

			LineClassOption _SelectedLineEnding;

			public LineClassOption SelectedLineEnding
			{
				get { return _SelectedLineEnding; }
				set { UpdateSelectedLineEnding(value, true); }
			}

			LineClassOption _SelectedIndentStyle;

			public LineClassOption SelectedIndentStyle
			{
				get { return _SelectedIndentStyle; }
				set { UpdateSelectedIndentStyle(value, true); }
			}

			/// <summary>
			/// Entered while an option list is being replaced. A selection set again during that
			/// time, for example by a control reacting to the list change, sees IsActive and sends
			/// no request to the editor.
			/// </summary>
			RecursionGuard _ProgrammaticUpdateInProgress = new RecursionGuard();

			/// <summary>
			/// The propagate flag separates updates that should reach the editor from display-only
			/// ones; the setters shown always pass true.
			/// </summary>
			void UpdateSelectedLineEnding(LineClassOption value, bool propagate)
			{
				if (_SelectedLineEnding == value)
					return;

				if (value != null)
				{
					using (_ProgrammaticUpdateInProgress.EnterScope())
					{
						// Options are matched by reference. Example: a clone of LF that is not in
						// the list turns the list into CRLF, LF, clone, and any earlier third
						// entry is replaced.
						var idx = LineEndings.IndexOf(x => x == value) ?? -1;
						if (idx < 0)
						{
							LineEndings = LineEndings.Slice(0, 2).AppendSlow(value).ToArray();
							OnPropertyChanged(nameof(LineEndings));
						}
						else if (idx < 2 && LineEndings.Length > 2)
						{
							LineEndings = LineEndings.Slice(0, 2);
							OnPropertyChanged(nameof(LineEndings));
						}
					}
				}

				_SelectedLineEnding = value;
				OnPropertyChanged(nameof(SelectedLineEnding));
				if (propagate && !_ProgrammaticUpdateInProgress.IsActive)
					_Editor.RequestLineClassChange(value?.Type ?? 0);
			}

			void UpdateSelectedIndentStyle(LineClassOption value, bool propagate)
			{
				// Works the same way as UpdateSelectedLineEnding, but on IndentStyles and
				// SelectedIndentStyle.
				if (_SelectedIndentStyle == value)
					return;

				if (value != null)
				{
					using (_ProgrammaticUpdateInProgress.EnterScope())
					{
						var idx = IndentStyles.IndexOf(x => x == value) ?? -1;
						if (idx < 0)
						{
							IndentStyles = IndentStyles.Slice(0, 2).AppendSlow(value).ToArray();
							OnPropertyChanged(nameof(IndentStyles));
						}
						else if (idx < 2 && IndentStyles.Length > 2)
						{
							IndentStyles = IndentStyles.Slice(0, 2);
							OnPropertyChanged(nameof(IndentStyles));
						}
					}
				}

				_SelectedIndentStyle = value;
				OnPropertyChanged(nameof(SelectedIndentStyle));
				if (propagate && !_ProgrammaticUpdateInProgress.IsActive)
					_Editor.RequestLineClassChange(value?.Type ?? 0);
			}
		}
	}
}
