/*
 * Shows clickable annotation links in a strip above a source line and opens popups or context
 * menus for them. ElementSource starts a LayoutPass for each document layout. For each line, the
 * pass collects the AnnotationTag spans and returns a DummyTrackingModel when no tag has a link
 * with elements, or a ModelImpl that owns a CodeAnnotationLabel when one does. Assigning Tags
 * makes the tags point back to the model, and OnLinksChanged either asks for a layout rebuild or
 * refreshes the links in place. ModelImpl keeps the bounds it is given in ArrangeOnLayer and
 * positions the label only in PerformFinalAdjustments; button clicks and popup requests go through
 * the model.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Editor.Interfaces;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    /// <summary>
    /// Interaction logic for CodeAnnotationLabel.xaml
    /// </summary>
    public partial class CodeAnnotationLabel : UserControl
    {
        /// <summary>
        /// These are styled properties owned by CodeAnnotationLabel; the CLR wrappers below read
        /// and write through them.
        /// </summary>
        public static readonly StyledProperty<Brush> NormalColorProperty = PortablePropertyFactory<Brush>.Register<CodeAnnotationLabel>(nameof(NormalColor));
        public static readonly StyledProperty<Brush> HoverColorProperty = PortablePropertyFactory<Brush>.Register<CodeAnnotationLabel>(nameof(HoverColor));
        public static readonly StyledProperty<Brush> PushedColorProperty = PortablePropertyFactory<Brush>.Register<CodeAnnotationLabel>(nameof(PushedColor));

        public Brush NormalColor { get => NormalColorProperty.GetValue(this); set => NormalColorProperty.SetValue(this, value); }
        public Brush HoverColor { get => HoverColorProperty.GetValue(this); set => HoverColorProperty.SetValue(this, value); }
        public Brush PushedColor { get => PushedColorProperty.GetValue(this); set => PushedColorProperty.SetValue(this, value); }

        /// <summary>
        /// LinkFontSize is derived from FontSize and raises no notification of its own, so a
        /// FontSize change must be forwarded to the model to refresh anything bound to
        /// LinkFontSize.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if(e.Property == FontSizeProperty)
                Model.RaiseFontSizeChanged();
        }

        public ModelImpl Model { get; }

        /// <summary>
        /// Model is assigned before InitializeComponent, so it is already set while the XAML
        /// content is built.
        /// </summary>
        public CodeAnnotationLabel(ModelImpl model)
        {
            this.Model = model;
            InitializeComponent();
        }

        /// <summary>
        /// Base for presenters that track a line's AnnotationTag set; each subclass decides through
        /// IsIrrelevant whether it still fits the tags' links.
        /// </summary>
        public abstract class ModelBase : ObservableBase, IInteractiveLineElementPresenter, ILineElementPresenter, ITaggedElement
        {
            /// <summary>
            /// May be null; every read of the old or new array falls back to an empty array.
            /// </summary>
            protected AnnotationTag[] _Tags;
            private readonly ILayoutRebuildingRequestor _Rebuilder;
            public abstract LineElementLayoutKind LayoutKind { get; }

            public abstract UIElement Control { get; }

            public abstract void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds);

            public abstract Size Measure(Size availableSize);

            /// <summary>
            /// Receives whether any tag has a link with non-empty Elements; returning true makes
            /// OnLinksChanged request a layout rebuild instead of updating this model in place.
            /// </summary>
            protected abstract bool IsIrrelevant(bool hasTags);

            public ModelBase(ILayoutRebuildingRequestor rebuilder, ILineRelatedElementDestination destination)
            {
                this._Rebuilder = rebuilder;
                Destination = destination;
            }

            public ILineRelatedElementDestination Destination { get; }
            public AnnotationTag[] Tags
            {
                get => _Tags;
                set
                {
                    // Skips all work for the same array or for equal contents; null and empty
                    // count as equal, so replacing null with an empty array changes nothing and
                    // raises no notification.
                    if (ReferenceEquals(value, _Tags) || (_Tags ?? new AnnotationTag[0]).SequenceEqual(value ?? new AnnotationTag[0]))
                        return;

                    // Only tags still pointing at this model are released, so a tag already
                    // claimed by another model keeps its container.
                    foreach (var t in _Tags ?? new AnnotationTag[0])
                        if (ReferenceEquals(t.LinkContainer, this))
                            t.LinkContainer = null;

                    _Tags = value;

                    foreach (var t in _Tags ?? new AnnotationTag[0])
                        t.LinkContainer = this;

                    // The notification fires before ApplyTags, so Tags listeners run before Links
                    // is rebuilt.
                    OnPropertyChanged(nameof(Tags));
                    ApplyTags(value);
                }
            }

            protected virtual void ApplyTags(AnnotationTag[] tags)
            {
            }

            public virtual void OnRemovedFromEditor()
            {
                // Releases every tag still linked to this model and, when tags were set, applies
                // an empty set.
                Tags = null;
            }

            public virtual void OnLinksChanged(AnnotationTag tag)
            {
                // For example, when a ModelImpl's last link loses its elements, hasTags is false
                // and IsIrrelevant returns true, so the layout is invalidated and the next pass
                // can create a DummyTrackingModel; the reverse holds for a dummy whose tags gain
                // links. The rebuild request is skipped when no rebuilder was given.
                if (IsIrrelevant(Tags?.SelectMany(t => t.Link.EnsureNotNull()).Any(l => !l.Elements.IsNullOrEmpty()) == true))
                {
                    _Rebuilder?.InvalidateEditorLayout();
                }
                else
                {
                    ApplyTags(Tags);
                }
            }

            public virtual void ShowPopup(IClickableCodeAnnotationLink link, PopupArgs request)
            {
            }
        }

        public class ModelImpl : ModelBase, ILineElementPresenter, ITwoStageLayoutableElementPresenter
        {
            private CodeAnnotationLabel _Label;
            /// <summary>
            /// Holds the bounds from ArrangeOnLayer until PerformFinalAdjustments knows the
            /// horizontal offset.
            /// </summary>
            private LineElementBounds _PendingBounds;
            public readonly ICodeAnnotationPresenterFactory PresenterCreator;

            public ClickableLinkWrapper [] Links { get; private set; }
            protected override void ApplyTags(AnnotationTag[] tags)
            {
                base.ApplyTags(tags);
                // Flattens the links of all tags in tag order, keeping only those with non-empty
                // Elements.
                var links = tags.EnsureNotNull().SelectMany(t => t.Link.EnsureNotNull()).Where(t => !t.Elements.IsNullOrEmpty()).ToArray();
                // ToArray never yields null, so this guard matters only for the first call, when
                // Links is unset; an equal link sequence keeps the existing wrappers and their
                // PresentingButton references.
                if (links != null && Links != null)
                {
                    if (links.SequenceEqual(Links.Select(w => w.Link)))
                        return;
                }

                // Otherwise the old wrappers are disposed and every link gets a new wrapper.
                foreach (var link in Links ?? new ClickableLinkWrapper[0])
                    link.Dispose();
                Links = links.ArraySelect(link => new ClickableLinkWrapper(this, link));

                OnPropertyChanged(nameof(Links));
            }

            protected override bool IsIrrelevant(bool hasTags)
            {
                return !hasTags;
            }

            public ModelImpl(ILayoutRebuildingRequestor rebuilder, ILineRelatedElementDestination destination, ICodeAnnotationPresenterFactory presenterCreator) : base(rebuilder, destination)
            {
                _Label = new CodeAnnotationLabel(this);
                this.PresenterCreator = presenterCreator;
            }
            /// <summary>
            /// Link text is 90% of the label's font size; for example, 12 gives 10.8.
            /// </summary>
            public double LinkFontSize { get => _Label.FontSize * 0.9; }
            public override UIElement Control => _Label;
            public override LineElementLayoutKind LayoutKind => LineElementLayoutKind.TopMargin;

            public override void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
            {
                _PendingBounds = bounds;
            }

            /// <summary>
            /// Reports zero width and a height of font size plus 2, so FontSize 12 asks for a
            /// 14-unit TopMargin strip.
            /// </summary>
            public override Size Measure(Size availableSize)
            {
                return new Size(0, _Label.FontSize + 2);
            }

            /// <summary>
            /// Shifts the pending bounds right by the left edge of the line's non-whitespace text,
            /// so the label lines up with indented code; the offset is truncated, so 32.7 becomes
            /// 32.
            /// </summary>
            public void PerformFinalAdjustments(ILineLayoutBuildingContext ctx)
            {
                var numberFitting = ctx.NonWhitespaceTextAreaRelativeToLine;
                double offset = numberFitting.Left;
                _PendingBounds.WithOffset((int)offset).Apply(_Label, Destination);
            }

            internal void HandleClick(PortableKeyModifiers modifiers, ClickableLinkWrapper link)
            {
                link.Link.HandleClick(modifiers);
            }

            public void RaiseFontSizeChanged()
            {
                OnPropertyChanged(nameof(LinkFontSize));
            }

            public override void OnRemovedFromEditor()
            {
                // When tags were set, clearing them runs ApplyTags with no tags, which disposes
                // the earlier wrappers and replaces Links with an empty array.
                base.OnRemovedFromEditor();
                foreach (var link in Links.EnsureNotNull())
                    link.Dispose();
            }

            public override void ShowPopup(IClickableCodeAnnotationLink link, PopupArgs request)
            {
                // The wrapper is matched by reference to the link; with no match, or a button not
                // yet loaded, the button is null and a menu opens at horizontal offset 0.
                var wrapper = Links?.FirstOrDefault(l => l.Link == link);
                _Label.PresentLinkContent(request, wrapper?.PresentingButton);
            }


            public class ClickableLinkWrapper : IClickableLinkWrapper, IDisposable
            {
                private ModelImpl _ModelImpl;

                public IClickableCodeAnnotationLink Link { get; }
                /// <summary>
                /// True unless the link implements the highlight-hiding interface and reports
                /// HideHighlight as true.
                /// </summary>
                public bool HighlightLink => !((Link as IClickableCodeAnnotationLinkWithHighlightHiding)?.HideHighlight == true);
                /// <summary>
                /// Set by LinkButton_Loaded once the button bound to this wrapper loads.
                /// </summary>
                public Button PresentingButton { get; set; }

                public ClickableLinkWrapper(ModelImpl modelImpl, IClickableCodeAnnotationLink link)
                {
                    this._ModelImpl = modelImpl;
                    this.Link = link;
                }

                public void Dispose()
                {
                }
            }
        }

        /// <summary>
        /// Drops the request while the main popup is open; a presenter from the factory takes
        /// precedence, and a MenuModel is shown as a context menu only when no presenter is
        /// produced.
        /// </summary>
        private void PresentLinkContent(PopupArgs e, Button specificButton)
        {
            if (mainPopup.IsOpen)
                return;

            var presenter = Model.PresenterCreator.CreatePresenter(e.Content);
            if (presenter != null)
            {
                PresentUIElement(this.mainPopup, this.popupContent, presenter, e.Content);
            }
            else if (e.Content is MenuModel menu)
            {
                var ctx = DynamicContextMenuItem.WrapMenu(menu, PortableGUIService.LocateOnce(this, false));
                if (ctx != null)
                {
                    // Uses the X of the button's origin in this label's coordinates, truncated to
                    // an int, with 0 if there is no button or no translated point; for example,
                    // 48.6 becomes 48.
                    var offset = (int?)specificButton?.TranslatePointPortable(default(Point), this)?.X ?? 0;
                    ctx.HorizontalOffset = offset;
                    ctx.Placement = PlacementMode.Relative;
                    // With Relative placement and a vertical offset equal to ActualHeight, the
                    // menu's top sits at the label's bottom edge.
                    ctx.VerticalOffset = this.ActualHeight; //Let the menu open the desired way
                    ctx.PlacementTarget = this;
                    ctx.IsOpen = true;
                }

            }
        }

        private void Link_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Modifiers fall back to None when no GUI service is found, and any exception from
                // the click handling is reported instead of escaping the event handler.
                var modifiers = PortableGUIService.LocateOnce(this, false)?.CurrentKeyModifiers ?? Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers.None;
                Model.HandleClick(modifiers, (sender as Button)?.DataContext as ModelImpl.ClickableLinkWrapper);
            }
            catch(Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void LinkButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Stores the generated button on its wrapper so ShowPopup can anchor a menu to it.
            if (sender is Button button && button.DataContext is ModelImpl.ClickableLinkWrapper wrapper)
                wrapper.PresentingButton = button;
        }

        public static void PresentUIElement(Popup mainPopup, ContentControl popupContent, UIElement presenter, IPopupHost content)
        {
            popupContent.Content = presenter;
            // The monitor is not stored anywhere; its event subscriptions keep it reachable until
            // the popup closes.
            new PopupMonitor(mainPopup, content);

            // With StaysOpen false, the popup closes when the user clicks outside it.
            mainPopup.StaysOpen = false;
            mainPopup.PopupAnimation = PopupAnimation.Slide;
            mainPopup.IsOpen = true;
        }

        /// <summary>
        /// Connects one open/close cycle of a popup: close requests from the content close the
        /// popup, and closing the popup unhooks both handlers.
        /// </summary>
        private class PopupMonitor
        {
            private Popup _MainPopup;
            private IPopupHost _Content;

            public PopupMonitor(Popup mainPopup, IPopupHost content)
            {
                this._MainPopup = mainPopup;
                this._Content = content;

                content.CanRequestPopupClosing = true;
                content.RequestClose += Content_RequestClose;
                _MainPopup.Closed += _MainPopup_Closed;
            }

            private void Content_RequestClose(object sender, EventArgs e)
            {
                _MainPopup.IsOpen = false;
            }

            /// <summary>
            /// Unsubscribing and resetting CanRequestPopupClosing here lets the same content be
            /// hosted again later without its close requests reaching a stale popup.
            /// </summary>
            private void _MainPopup_Closed(object sender, EventArgs e)
            {
                _MainPopup.Closed -= _MainPopup_Closed;
                _Content.RequestClose -= Content_RequestClose;
                _Content.CanRequestPopupClosing = false;
            }

        }

        /// <summary>
        /// Has no control and zero size; it exists only to hold tags without displayable links, so
        /// that a link change reports hasTags as true, makes IsIrrelevant true, and triggers the
        /// rebuild that swaps in a ModelImpl.
        /// </summary>
        class DummyTrackingModel : ModelBase
        {
            public DummyTrackingModel(ILayoutRebuildingRequestor rebuilder, ILineRelatedElementDestination destination) : base(rebuilder, destination)
            {
            }

            public override UIElement Control => null;

            protected override bool IsIrrelevant(bool hasTags) => hasTags;

            public override LineElementLayoutKind LayoutKind => LineElementLayoutKind.TopMargin;
            public override void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds) { }
            public override Size Measure(Size availableSize) => new Size();
        }


        public class ElementSource : IAdvancedEditorElementSource
        {
            public ICodeAnnotationPresenterFactory PresenterCreator { get; }

            /// <summary>
            /// Creates a new LayoutPass for each document layout pass.
            /// </summary>
            public IScheduledEditorElementSource BeginLayoutPass(IDocumentLayoutBuildingContext ctx)
            {
                return new LayoutPass(this, ctx);
            }

            public ElementSource(ICodeAnnotationPresenterFactory presenterCreator)
            {
                PresenterCreator = presenterCreator;
            }

            private class LayoutPass : IScheduledEditorElementSource
            {
                private ElementSource _Source;
                private IDocumentLayoutBuildingContext _Ctx;

                public LayoutPass(ElementSource source, IDocumentLayoutBuildingContext ctx)
                {
                    this._Source = source;
                    this._Ctx = ctx;
                }

                public AdvancedEditorLayoutPass Pass => AdvancedEditorLayoutPass.InlineElements;

                public ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter)
                {
                    // Spans that are not AnnotationTag are ignored; a null span list gives null
                    // tags, so the line gets no presenter.
                    var tags = ctx.Line.GetSpans(false)?.OfType<AnnotationTag>().ToArray();
                    if (tags.IsNullOrEmpty())
                        return null;

                    // An existing presenter is reused only if it has the matching type; reuse lets
                    // the Tags and ApplyTags equality checks keep its wrappers and buttons.
                    if (tags.SelectMany(t => t.Link.EnsureNotNull()).Where(t => !t.Elements.IsNullOrEmpty()).ToArray().IsNullOrEmpty())
                    {
                        DummyTrackingModel model = (existingPresenter as DummyTrackingModel) ?? new DummyTrackingModel(ctx.Rebuilder, ctx.InteractiveControlsLayer);
                        model.Tags = tags;
                        return model;
                    }
                    else
                    {
                        var model = (existingPresenter as ModelImpl) ?? new ModelImpl(ctx.Rebuilder, ctx.InteractiveControlsLayer, _Source.PresenterCreator);
                        model.Tags = tags;
                        return model;
                    }
                }

                public void Dispose() { }
            }
        }
    }
}
