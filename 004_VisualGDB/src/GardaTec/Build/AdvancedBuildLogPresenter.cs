/*
 * Shows a build log document in an advanced text editor and layers extra visuals onto it:
 * alternating error and warning line backgrounds, hyperlinks, search-match highlights and an
 * optional timing bar on the left edge. The nested ModelImpl holds the current document and makes
 * itself the document's Host only while the control is visible. It supplies the line background
 * brushes and forwards navigation and command-line requests to subscribers of ProcessUserRequest.
 * Setting Document rewires the search subscription, the host attachment and the scroll bar
 * overlays, while theme and foreground changes clear or rebuild the cached brushes. The context
 * menu handlers all act on the log entry at the caret line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using GardaTec.Editor;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.BuildLog;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Converters;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Theming;
using Dravidor.GUI.Portable.Tools;
using Dravidor.GUI.Portable.AdvancedEditor.Extensions;
using GardaTec.Editor.Overlays;

namespace GardaTec.Build
{
    public partial class AdvancedBuildLogPresenter : UserControl
    {
        /// <summary>
        /// Setting this adds or removes the TimingBar in OnPropertyChanged; the default false means
        /// no bar until it is turned on.
        /// </summary>
        public static readonly StyledProperty<bool> ShowTimingBarProperty = PortablePropertyFactory<bool>.Register<AdvancedBuildLogPresenter>("ShowTimingBar", false);
        /// <summary>
        /// A change runs the rewiring in OnPropertyChanged: search subscription, model host
        /// attachment and scroll bar overlays.
        /// </summary>
        public static readonly StyledProperty<BuildLogDocument> DocumentProperty = PortablePropertyFactory<BuildLogDocument>.Register<AdvancedBuildLogPresenter>("Document", null);
        /// <summary>
        /// ModelImpl passes this on to highlighters only once the current document reports
        /// IsLoaded.
        /// </summary>
        public static readonly StyledProperty<IEnumColorManager2> TokenColorsProperty = PortablePropertyFactory<IEnumColorManager2>.Register<AdvancedBuildLogPresenter>("TokenColors", null);
        /// <summary>
        /// Raised by the menu handlers and by ModelImpl.GoToLocation; when nothing subscribes,
        /// those actions do nothing.
        /// </summary>
        public event EventHandler<LogLineEventArgs> ProcessUserRequest;
        /// <summary>
        /// Subscriptions go straight to the editor's own event, so this accessor works only after
        /// InitializeComponent has created txtEditor.
        /// </summary>
        public event EventHandler<KeyHandledEventArgs> PreviewPortableKeyboardEvent
        {
            add => txtEditor.PreviewPortableKeyboardEvent += value;
            remove => txtEditor.PreviewPortableKeyboardEvent -= value;
        }

        /// <summary>
        /// ServiceIfKnown may be null; then the scroll bar overlays are set to null and search
        /// highlights get no theme brush.
        /// </summary>
        private readonly GUIServiceLocator _GUIServiceLocator;
        /// <summary>
        /// Holds the handle returned when the control registered to receive BuildLogViewerTheme
        /// values, which are passed to Model.ApplyTheme.
        /// </summary>
        private IDisposable _ThemeHandle;
        /// <summary>
        /// Non-null exactly while a bar is attached to the editor; OnPropertyChanged compares it
        /// with the requested state.
        /// </summary>
        private TimingBar _TimingBar;

        public AdvancedBuildLogPresenter()
        {
            // Model must exist before the visibility monitor and the element sources below,
            // because each of them captures it.
            Model = new ModelImpl(this);
            InitializeComponent();
            // Each visibility change attaches or detaches the model as the document's host, so a
            // hidden control does not host the document.
            PortableSimpleControl.MonitorVisibility(this, v => Model.ApplyVisibility(v));
            _GUIServiceLocator = new GUIServiceLocator(this);
            // Element sources in order: error and warning line backgrounds, log hyperlinks, then
            // search-match highlights.
            txtEditor.AddCustomElementSource(new LineBlockBackgroundHighlighter(Model));
            txtEditor.AddCustomElementSource(new BuildLogHyperlinkSource(Model));
            txtEditor.AddCustomElementSource(new SearchResultHighlighter(this));
            txtEditor.AddPreviewKeyDown((s, e) =>
            {
                // Escape clears the document-specific highlighted message. Any line's background
                // may depend on that highlight, so the whole editor is invalidated rather than one
                // line.
                if (e.Key == Key.Escape)
                {
                    Model.ResetHighlightsAndFilters();
                    txtEditor.InvalidateEverything();
                }
            });

            _ThemeHandle = this.CreateSelfDetachingChunkConsumer<BuildLogViewerTheme>(t => Model.ApplyTheme(t));

            // Raising change notifications makes HasCommandLine and HasMessage be read again for
            // the caret line each time the menu opens.
            ContextMenuOpening += (s, e) => Model.UpdateMenuVisibility();
        }

        public ModelImpl Model { get; }

        public bool ShowTimingBar
        {
            get => ShowTimingBarProperty.GetValue(this);
            set => ShowTimingBarProperty.SetValue(this, value);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (DocumentProperty.MatchesProperty(e.Property))
            {
                // Unsubscribing the old document's searcher stops its later searches from
                // repainting this control.
                var oldSearcher = (e.OldValue as BuildLogDocument)?.SearchContext;
                if (oldSearcher != null)
                    oldSearcher.SearchPerformed -= NewCtl_SearchPerformed;

                var newDocument = e.NewValue as BuildLogDocument;
                var newSearcher = newDocument?.SearchContext;
                if (newSearcher != null)
                    newSearcher.SearchPerformed += NewCtl_SearchPerformed;

                // Must run for null too, so the previous document is detached from the model's
                // host role.
                Model.UpdateDocument(newDocument);

                var service = _GUIServiceLocator.ServiceIfKnown;
                // The left overlay is rebuilt for every document change and becomes null when the
                // GUI service is not known.
                txtEditor.LeftScrollBarOverlay = service == null ? null : ScrollBarOverlayAdapter.ProvideScrollBarColors<ThemeColorKey>(service.ThemingEngine, newDocument?.LeftScrollBarColors);

                // The mid overlay is replaced only when the document has both a
                // ScrollBarColorSource and search result colors; otherwise MidScrollBarOverlay
                // keeps its previous value.
                if (newDocument?.MidScrollBarSource is ScrollBarColorSource midSource)
                {
                    var resultColors = newDocument.SearchContext?.ResultColors;
                    if (resultColors != null)
                    {
                        service = _GUIServiceLocator.ServiceIfKnown;
                        txtEditor.MidScrollBarOverlay = service == null ? null : ScrollBarOverlayAdapter.ProvideScrollBarColors<ThemeColorKey>(service.ThemingEngine, midSource.CreateColorMap<ThemeColorKey>(resultColors));
                    }
                }
            }
            else if (e.Property == ForegroundProperty && e.NewValue is SolidColorBrush)
            {
                // Only solid foreground brushes trigger this. Clearing the cached active brushes
                // makes the next background lookup rebuild them from the editor background.
                Model.ResetColors();
            }
            else if (ShowTimingBarProperty.MatchesProperty(e.Property) && e.NewValue is bool show && show != (_TimingBar != null))
            {
                if (show)
                    txtEditor.AddEditorBar(_TimingBar = new TimingBar(this), false);
                else
                    txtEditor.RemoveEditorBar(Interlocked.Exchange(ref _TimingBar, null));
            }
        }

        /// <summary>
        /// Search matches can appear on any line, so every line is laid out again to refresh the
        /// highlights.
        /// </summary>
        private void NewCtl_SearchPerformed(object sender, EventArgs e)
        {
            txtEditor.InvalidateEverything();
        }

        /// <summary>
        /// Copies the entire document text; any failure is reported through the GUI service instead
        /// of escaping the click handler.
        /// </summary>
        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EditorContext3 doc = Document;
                if (doc != null)
                    PortableClipboardAccessor.TrySetText(this, EditorTextExtensions.GetText(doc.Text, SourceRange.EntireDocument));
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void DumpCommandLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetActiveLogLine returns a default entry when there is no document or caret, so
                // CommandLine is null and no request is raised.
                var line = Model.GetActiveLogLine();
                if (line.CommandLine != null)
                    ProcessUserRequest?.Invoke(this, new LogLineEventArgs.HandleCommandLine(line.CommandLine, LogLineEventArgs.CommandLineCommand.Dump));
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void RunCommandLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var line = Model.GetActiveLogLine();
                if (line.CommandLine != null)
                    ProcessUserRequest?.Invoke(this, new LogLineEventArgs.HandleCommandLine(line.CommandLine, LogLineEventArgs.CommandLineCommand.Run));
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Raises a GoToMessage request for the build message parsed on the caret line, if that
        /// line has one.
        /// </summary>
        private void GoToBuildMessage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var line = Model.GetActiveLogLine();
                if (line.BuildMessage != null)
                    ProcessUserRequest?.Invoke(this, new LogLineEventArgs.GoToMessage(line.BuildMessage));
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Copies the selected range when it is valid; with no selection it copies the whole caret
        /// line plus a newline, and with neither it copies nothing.
        /// </summary>
        private void CopySelection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EditorContext3 doc = Document;
                if (doc == null)
                    return;

                var range = doc.Selection.Range;
                if (range.IsValid)
                {
                    PortableClipboardAccessor.TrySetText(this, EditorTextExtensions.GetText(doc.Text, range));
                }
                else
                {
                    var caret = doc.Selection.Caret;
                    if (caret.Valid)
                    {
                        // The caret line's text is copied with a trailing Environment.NewLine
                        // appended.
                        string text = doc.Text.GetLine(caret.Line).Text;
                        if (text != null)
                            PortableClipboardAccessor.TrySetText(this, text + Environment.NewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Background and foreground are always applied, but font settings only when a typeface is
        /// given, so fontSize is ignored when font is null.
        /// </summary>
        public void ApplyTheme(Brush background, Brush foreground, Typeface font, double fontSize)
        {
            txtEditor.Foreground = foreground;
            txtEditor.Background = background;
            // Setting EditorBackground on the model raises its change notification for listeners.
            Model.EditorBackground = background;
            if (font != null)
            {
                txtEditor.FontFamily = font.FontFamily;
                txtEditor.FontStyle = font.Style;
                txtEditor.FontWeight = font.Weight;
                txtEditor.FontStretch = font.Stretch;
                txtEditor.FontSize = fontSize;
            }
        }

        public BuildLogDocument Document
        {
            get => DocumentProperty.GetValue(this);
            set => DocumentProperty.SetValue(this, value);
        }
        public IEnumColorManager2 TokenColors
        {
            get => TokenColorsProperty.GetValue(this);
            set => TokenColorsProperty.SetValue(this, value);
        }
        
        /// <summary>
        /// Paints a background behind each search match, using the document's SearchContext, in
        /// every layout pass.
        /// </summary>
        private class SearchResultHighlighter : IAdvancedEditorElementSource
        {
            AdvancedBuildLogPresenter _Presenter;
            public SearchResultHighlighter(AdvancedBuildLogPresenter presenter)
            {
                _Presenter = presenter;
            }

            public IScheduledEditorElementSource BeginLayoutPass(IDocumentLayoutBuildingContext ctx)
            {
                return new LayoutPass(this, _Presenter, ctx);
            }

            /// <summary>
            /// Captures the searcher and theming engine once per layout pass, so a document or
            /// service change takes effect on the next pass.
            /// </summary>
            class LayoutPass : IScheduledEditorElementSource, IDisposable
            {
                readonly LogDocumentSearcher _Searcher;
                readonly ThemingEngine _ThemingEngine;
                private IDocumentLayoutBuildingContext _Ctx;
                public LayoutPass(SearchResultHighlighter highlighter, AdvancedBuildLogPresenter presenter, IDocumentLayoutBuildingContext ctx)
                {
                    _Searcher = presenter.Document?.SearchContext;
                    _ThemingEngine = presenter._GUIServiceLocator.ServiceIfKnown?.ThemingEngine;
                    _Ctx = ctx;
                }

                /// <summary>
                /// Runs after inline elements so the line's tokens already exist when match offsets
                /// are turned into pixels.
                /// </summary>
                public AdvancedEditorLayoutPass Pass => AdvancedEditorLayoutPass.AfterInlineElements;
                public ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter)
                {
                    var line = ctx.Line as DocumentLine;
                    // Lines that are not DocumentLine, and documents without a search context, get
                    // no highlight element.
                    if (line == null || _Searcher==null)
                        return null;

                    List<BackgroundHighlightPresenter.BackgroundSegment> lst = new List<BackgroundHighlightPresenter.BackgroundSegment>();
                    // Each match's start and end character offsets are mapped to the token at that
                    // offset and then to an X pixel within the line.
                    if(_Searcher.GetSearchMatchesForLine(line.LineNumber, out var data))
                    {
                        Brush br = null;
                        foreach(var d in data.EnsureNotNull())
                        {
                            var lnPosition = ctx.Line.GetTokenAt(d.StartOffset, OffsetSide.End);
                            var xlead = (int)ctx.StructuredPositionToPixels(lnPosition.Element, lnPosition.Offset).X;
                            var lnPositionEnd = ctx.Line.GetTokenAt(d.StartOffset + d.Length, OffsetSide.End);
                            var xEnd = (int)ctx.StructuredPositionToPixels(lnPositionEnd.Element, lnPositionEnd.Offset).X;
                            // Matches with a negative edge or a width of zero or less are dropped.
                            // For example, xlead 40 and xEnd 40 adds nothing.
                            if (xlead >= 0 && xEnd >= 0 && xEnd > xlead)
                            {
                                // The brush is looked up on the first kept match and reused for
                                // the rest of the line; it is null when no theming engine is
                                // known.
                                lst.Add(new BackgroundHighlightPresenter.BackgroundSegment(xlead, xEnd, br ?? (br = _ThemingEngine?.GetColorsForEnum<BrushKind>(ThemingEngine.EnumColorsFlags.MapBackground)?.GetBrush(BrushKind.SelectionActive))));
                            }
                        }
                    }
                    if(lst.Count > 0)
                    {
                        var area = ctx.InlineAreaRelativeToLine;
                        var existingTgtPresenter = existingPresenter as BackgroundHighlightPresenter;
                        // An existing presenter is reused only when its segments match exactly and
                        // it accepts the new area, which avoids rebuilding visuals on each pass.
                        if (existingTgtPresenter!=null && existingTgtPresenter.Blocks.SequenceEqual(lst) && existingTgtPresenter.TryReuseExistingElement(area))
                            return existingPresenter;
                        // Placed in the layer below the selection highlight, so a selection drawn
                        // over a match stays visible.
                        return new BackgroundHighlightPresenter(ctx.BelowSelectionHighlightLayer, area, lst);
                    }
                    return null;
                }

                /// <summary>
                /// The pass owns nothing that needs releasing.
                /// </summary>
                public void Dispose()
                {
                }
            }
        }
        
        /// <summary>
        /// Bridges the control and the document: it serves as the document's host, provides line
        /// background brushes and forwards user requests through the control's event.
        /// </summary>
        public class ModelImpl : ObservableBase, IHyperlinkSourceHost, IBuildLogHost, LineBlockBackgroundHighlighter.ILineBackgroundBrushProvider
        {
            private AdvancedBuildLogPresenter _Control;
            BuildLogDocument _Document;
            bool _IsVisible;
            
            public ModelImpl(AdvancedBuildLogPresenter advancedBuildLogPresenter)
            {
                _Control = advancedBuildLogPresenter;
            }

            /// <summary>
            /// Reads the caret line from the document's selection; with no document or selection,
            /// -1 is passed and a missing document yields a default LogEntry.
            /// </summary>
            public LogEntry GetActiveLogLine()
            {
                var active = _Document?.Selection?.Caret.Line;
                return _Document?.TryGetLineInfo(active ?? -1) ?? default(LogEntry);
            }

            /// <summary>
            /// Both values are worked out from the caret line on every read; UpdateMenuVisibility
            /// raises their change notifications.
            /// </summary>
            public bool HasCommandLine => GetActiveLogLine().CommandLine != null;
            public bool HasMessage => GetActiveLogLine().BuildMessage != null;
            internal void UpdateMenuVisibility()
            {
                OnPropertyChanged("HasCommandLine");
                OnPropertyChanged("HasMessage");
            }
            public void Invalidate()
            {
                _Control.txtEditor.InvalidateEverything();
            }

            public void RequestFocus()
            {
                _Control.txtEditor.FocusOnTextArea();
            }

            /// <summary>
            /// Stays null until the document is loaded, so token coloring does not use the
            /// control's colors early.
            /// </summary>
            public IEnumColorManager TokenColors => _Document?.IsLoaded == true ? _Control.TokenColors : null;

            public Brush Foreground => _Control.Foreground;

            /// <summary>
            /// Navigation is not done here; it is raised as a GoToLocation request for subscribers
            /// of ProcessUserRequest.
            /// </summary>
            public void GoToLocation(LogSource relatedLocation)
            {
                _Control.ProcessUserRequest?.Invoke(_Control, new LogLineEventArgs.GoToLocation(relatedLocation));
            }

            public LogEntry TryGetLineInfo(int line)
            {
                return _Control.Document?.TryGetLineInfo(line) ?? default(LogEntry);
            }

            internal void ResetHighlightsAndFilters()
            {
                if (_Control.Document != null)
                    _Control.Document.DocumentSpecificHighlight = null;
            }

            /// <summary>
            /// Detaches the old document before switching, and attaches the new one only while
            /// visible. Otherwise ApplyVisibility attaches it later.
            /// </summary>
            public void UpdateDocument(BuildLogDocument document)
            {
                if (_Document != null)
                    _Document.Host = null;

                _Document = document;
                if (_Document != null && _IsVisible)
                    _Document.Host = this;
            }

            /// <summary>
            /// Stores the flag so UpdateDocument can respect it, then attaches or detaches the
            /// current document at once.
            /// </summary>
            public void ApplyVisibility(bool isVisible)
            {
                _IsVisible = isVisible;
                if (_Document != null)
                    _Document.Host = isVisible ? this : null;
            }
            
            public Brush EditorBackground
            {
                get => _EditorBackground;
                set
                {
                    _EditorBackground = value;
                    OnPropertyChanged("EditorBackground");
                }
            }

            /// <summary>
            /// Two-entry arrays: index 0 is used for even line numbers and index 1 for odd ones.
            /// </summary>
            Brush[] _ErrorBackgrounds;
            Brush[] _WarningBackgrounds;
            Brush _ActiveErrorBackground;
            Brush _ActiveWarningBackground;
            BuildLogViewerTheme _LastKnownTheme;
            private Brush _EditorBackground;

            /// <summary>
            /// With a theme, its brushes are used as they are and backgroundColor is ignored;
            /// without one, all brushes are derived from the background color.
            /// </summary>
            internal void RecomputeColors(Color backgroundColor)
            {
                if(_LastKnownTheme != null)
                {
                    _ActiveErrorBackground = _LastKnownTheme.ActiveErrorBackground;
                    _ErrorBackgrounds = new[] { _LastKnownTheme.EvenErrorBackground, _LastKnownTheme.OddErrorBackground };
                    _ActiveWarningBackground = _LastKnownTheme.ActiveWarningBackground;
                    _WarningBackgrounds = new[] { _LastKnownTheme.EvenWarningBackground, _LastKnownTheme.OddWarningBackground };
                }
                else
                {
                    // Errors use hue argument 0 and warnings 0.152. The active brush gets 0.6 as
                    // its second argument, the alternating pair 0.2 and 0.3.
                    _ActiveErrorBackground = MakeThemedBrush(backgroundColor, 0, 0.6, 0.6);
                    _ErrorBackgrounds = new[] { MakeThemedBrush(backgroundColor, 0, 0.2, 0.2), MakeThemedBrush(backgroundColor, 0, 0.3, 0.3) };
                    _ActiveWarningBackground = MakeThemedBrush(backgroundColor, 0.152, 0.6, 0.6);
                    _WarningBackgrounds = new[] { MakeThemedBrush(backgroundColor, 0.152, 0.2, 0.2), MakeThemedBrush(backgroundColor, 0.152, 0.3, 0.3) };
                }
            }

            /// <summary>
            /// Keeps the background's brightness and picks the second HSB argument by that
            /// brightness. A background at 1.0 uses lightArg, one at 0.2 uses darkArg; every call
            /// here passes equal values.
            /// </summary>
            private SolidColorBrush MakeThemedBrush(Color backgroundColor, double hue, double lightArg, double darkArg)
            {
                if (GUITools.GetBrightness(backgroundColor) >= 0.5)
                    return new SolidColorBrush(GUITools.ColorFromHSB(hue, lightArg, GUITools.GetBrightness(backgroundColor)));
                else
                    return new SolidColorBrush(GUITools.ColorFromHSB(hue, darkArg, GUITools.GetBrightness(backgroundColor)));
            }

            /// <summary>
            /// Only loaded documents and lines with a parsed build message get a background; other
            /// lines return null and keep the editor background.
            /// </summary>
            Brush LineBlockBackgroundHighlighter.ILineBackgroundBrushProvider.GetBackgroundBrush(DocumentLine line)
            {
                if (_Document?.IsLoaded != true)
                    return null;
                var lineRec = TryGetLineInfo(line.LineNumber);
                if (lineRec.BuildMessage != null) 
                    return GetBackgroundBrush(lineRec);
                return null;
            }

            private Brush GetBackgroundBrush(LogEntry lineRec)
            {
                // The brushes are built lazily on first use after a reset, and only when the
                // editor background is a solid color brush.
                if (_ActiveErrorBackground == null && _Control.txtEditor.Background is SolidColorBrush sb)
                    RecomputeColors(sb.Color);
                // If they could not be built, for example with a gradient background and no theme,
                // no line is highlighted.
                if (_ActiveErrorBackground == null)
                    return null;

                switch (lineRec.BuildMessage?.Type)
                {
                    case ParsedBuildMessageType.Error:
                        if (lineRec.BuildMessage != _Document.DocumentSpecificHighlight)
                            return _ErrorBackgrounds[lineRec.LineNumber % _ErrorBackgrounds.Length];
                        return _ActiveErrorBackground;

                    case ParsedBuildMessageType.Warning:
                        if (lineRec.BuildMessage != _Document.DocumentSpecificHighlight)
                            return _WarningBackgrounds[lineRec.LineNumber % _WarningBackgrounds.Length];
                        return _ActiveWarningBackground;
                }

                return null;
            }

            /// <summary>
            /// Clearing only the active brushes is enough, because GetBackgroundBrush rebuilds
            /// everything when _ActiveErrorBackground is null.
            /// </summary>
            internal void ResetColors()
            {
                _ActiveErrorBackground = _ActiveWarningBackground = null;
            }

            /// <summary>
            /// A theme without EvenErrorBackground counts as no theme. The color argument is unused
            /// on the theme branch, so default is passed.
            /// </summary>
            internal void ApplyTheme(BuildLogViewerTheme theme)
            {
                if (theme?.EvenErrorBackground == null)
                    theme = null;
                _LastKnownTheme = theme;
                if (theme != null)
                    RecomputeColors(default(Color));
                else ResetColors();
            }
        }

        /// <summary>
        /// Value-equality struct; TimingBar compares arrays of these with SequenceEqual to skip
        /// redraws when nothing changed.
        /// </summary>
        public struct TimingBlock : IEquatable<TimingBlock>
        {
            public TimingBlock(double Top, double Bottom, TimingBlockType Type, string Text)
            { 
                this.Top = Top; this.Bottom = Bottom; this.Type = Type; this.Text = Text;
            }
            public double Top { get; set; }
            public double Bottom { get; set; }
            public TimingBlockType Type { get; set; }
            public string Text { get; set; }

            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append("TimingBlock { ");
                if (PrintMembers(builder))
                    builder.Append(' ');
                builder.Append('}');
                return builder.ToString();
            }

            private bool PrintMembers(StringBuilder builder)
            {
                builder.Append("Top = ").Append(Top.ToString());
                builder.Append(", Bottom = ").Append(Bottom.ToString());
                builder.Append(", Type = ").Append(Type.ToString());
                builder.Append(", Text = ").Append(Text);
                return true;
            }

            public static bool operator ==(TimingBlock left, TimingBlock right) => left.Equals(right);
            public static bool operator !=(TimingBlock left, TimingBlock right) => !(left == right);

            public override int GetHashCode()
            {
                unchecked
                {
                    // Combines the hashes of the four members by multiply-and-add, in unchecked
                    // arithmetic so that overflow wraps instead of throwing.
                    int hash = EqualityComparer<double>.Default.GetHashCode(Top);
                    hash = hash * -1521134295 + EqualityComparer<double>.Default.GetHashCode(Bottom);
                    hash = hash * -1521134295 + EqualityComparer<TimingBlockType>.Default.GetHashCode(Type);
                    hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Text);
                    return hash;
                }
            }

            public override bool Equals(object obj) => obj is TimingBlock other && Equals(other);

            /// <summary>
            /// Two blocks are equal only when Top, Bottom, Type and Text all match.
            /// </summary>
            public bool Equals(TimingBlock other)
            {
                return EqualityComparer<double>.Default.Equals(Top, other.Top)
                    && EqualityComparer<double>.Default.Equals(Bottom, other.Bottom)
                    && EqualityComparer<TimingBlockType>.Default.Equals(Type, other.Type)
                    && EqualityComparer<string>.Default.Equals(Text, other.Text);
            }

            public void Deconstruct(out double Top, out double Bottom, out TimingBlockType Type, out string Text)
            {
                Top = this.Top; Bottom = this.Bottom; Type = this.Type; Text = this.Text;
            }
        }

        public enum TimingBlockType { Fast, Medium, Slow }

        /// <summary>
        /// The timing bar draws blocks only for documents that implement this interface; for other
        /// documents it keeps its last blocks.
        /// </summary>
        public interface IDocumentWithTimingBlocks
        {
            TimingBlock[] ComputeTimingBlocks(ILineLayoutSummary[] renderedLines);
        }

        /// <summary>
        /// Editor bar on the left edge that draws one colored stripe per timing block, with the
        /// block's text placed to the left of it.
        /// </summary>
        private class TimingBar : PortableSimpleControl, IAdvancedEditorBar, IMultiLineEditorUIElement
        {
            AdvancedBuildLogPresenter _Presenter;
            int _DesiredWidth;
            TimingBlock[] _TimingBlocks;
            double _LineHeight;
            readonly Brush _FastBrush, _MediumBrush, _SlowBrush;

            /// <summary>
            /// Reserved width is sized for this label's character count, so longer labels may not
            /// fit.
            /// </summary>
            const string MaxWidthLabel = "9999 ms";
            const int VerticalLineWidth = 3;
            const int LineSpacingLeft = 3, LineSpacingRight = 2;

            public TimingBar(AdvancedBuildLogPresenter presenter)
            {
                _Presenter = presenter;
                _FastBrush = Brushes.DarkGreen;
                _MediumBrush = Brushes.DarkGoldenrod;
                _SlowBrush = Brushes.DarkRed;
            }

            public FrameworkElement Control => this;
            public PortableDirection Edge => PortableDirection.Left;
            public int Order => 0;
            public void OnLayoutPassCompleted(IDocumentLayoutSummary summary)
            {
                if (summary.Document is IDocumentWithTimingBlocks src)
                {
                    // A null result is treated as an empty array. Repainting happens only when the
                    // new blocks differ from the previous ones.
                    var newBlocks = src.ComputeTimingBlocks(summary.RenderedLines) ?? new TimingBlock[0];
                    _LineHeight = summary.RenderedLines.FirstOrDefault()?.InlineRectangleRelativeToTextArea.Height ?? 0;
                    if (!newBlocks.SequenceEqual(_TimingBlocks ?? new TimingBlock[0]))
                    {
                        _TimingBlocks = newBlocks;
                        InvalidateVisual();
                    }
                }
            }

            protected override Size MeasureOverride(Size availableSize)
            {
                // Width is EMSize × 7 label characters + padding on both sides + 3 + 3 + 2. For
                // example, EMSize 8 and padding 4 give ceil(56 + 8 + 8) = 72.
                _DesiredWidth = (int)Math.Ceiling(_Presenter.txtEditor.GlyphFactory.EMSize * MaxWidthLabel.Length + _Presenter.txtEditor.PortableTheme.LineNumberBarPadding * 2 + VerticalLineWidth + LineSpacingLeft + LineSpacingRight);
                return new Size(_DesiredWidth, availableSize.Height);
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var actualWidth = this.GetActualWidth();
                base.OnRender(drawingContext);
                if (_TimingBlocks == null)
                    return;
                var fg = _Presenter.txtEditor.Foreground;

                // Each block's type picks its brush; any value other than Fast or Medium is drawn
                // with the slow brush.
                foreach (var block in _TimingBlocks)
                {
                    var y0 = block.Top;
                    var y1 = block.Bottom;
                    // The stripe sits LineSpacingRight from the right edge. With width 72, x = 72
                    // − 2 − 3 = 67.
                    var x = actualWidth - LineSpacingRight - VerticalLineWidth;
                    var brush = block.Type == TimingBlockType.Fast ? _FastBrush : (block.Type == TimingBlockType.Medium ? _MediumBrush : _SlowBrush);
                    // The height is at least one pixel, so a block whose Top equals its Bottom
                    // still shows.
                    drawingContext.DrawRectangle(
                        brush,
                        null,
                        new Rect(x, y0, VerticalLineWidth, Math.Max(1, y1 - y0)));
                    var run = _Presenter.txtEditor.GlyphFactory.CreateGlyphRun(block.Text, out var advanceWidths);

                    // Centers one line of text in the block. With Top 100, Bottom 140 and line
                    // height 16, y = 100 + (40 − 16) / 2 = 112.
                    var y = y0 + (y1 - y0 - _Presenter.txtEditor.GlyphFactory.LineHeight) / 2;
                    var lineLength = advanceWidths.Sum();
                    // The text ends LineSpacingLeft pixels before the stripe, so the summed
                    // advance widths right-align it against the stripe.
                    var x1 = x - LineSpacingLeft - lineLength;
                    drawingContext.DrawGlyphRun(fg, run, new Point(x1, y));
                }
            }
        }
    }
}
