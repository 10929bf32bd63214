/*
 * Keeps one editor context's per-node annotations in step with its latest semantic outline and
 * serves them to registered annotation providers. Each outline change builds a fresh
 * OutlineAnnotationSet on the calling thread. Swapping it in is posted to the host dispatcher,
 * where the previous set is disposed and every provider is told that annotations changed. A set
 * maps outline node keys to LinkedCodeAnnotation objects. Each of these follows its source node's
 * editor view, creates a keyboard handler from a provider when needed, and passes clicks and key
 * state between the handler and the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public class SemanticOutlineAnnotationSource : IDisposable, IAnnotationSource, IExtensionScope<IAnnotationProvider>
{
	private readonly EditorContext Owner;
    /// <summary>
    /// Replaced only inside the posted dispatcher callback and cleared by Dispose, so it stays null
    /// until the first non-null outline has been posted and processed.
    /// </summary>
    private OutlineAnnotationSet LatestAnnotation;
    /// <summary>
    /// Filled and emptied through BeginExtension. HashSet enumeration order is not defined, so the
    /// provider that GetEditor tries first is not a fixed one.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<IAnnotationProvider> AnnotationProviders = new System.Collections.Generic.HashSet<IAnnotationProvider>();
    /// <summary>
    /// Checked by dispatcher callbacks that may run after Dispose.
    /// </summary>
    private bool m_Disposed;

    public SemanticOutlineAnnotationSource(EditorContext context)
    {
        Owner = context;
        Owner.OutlineAnnotationProvider = this;
        Owner.OutlineTracker.Changed += OnSourceChanged;
        // The current outline may be null; HandleLatestOutline then does nothing and annotations
        // appear only after a later outline change.
        HandleLatestOutline(Owner.OutlineTracker.CurrentOutline);
    }

    private void OnSourceChanged(object sender, SourceChangedEventArgs args)
    {
        // Only outline changes cause a rebuild; other change kinds are ignored.
        if (args is SourceChangedEventArgs.OutlineChangedEventArgs outlineArgs)
            HandleLatestOutline(outlineArgs.Outline);
    }

    private void HandleLatestOutline(ISemanticOutline outline)
    {
        if (outline == null)
            return;

        // The set's annotations subscribe to source-node events at once, so a set that is never
        // installed must still be disposed, as the callback does when disposed.
        var annotation = new OutlineAnnotationSet(this, outline);

        Owner.OwnerPackage.LatestVisualStudioHost.UnderlyingHost.Dispatcher.PostAction(() =>
        {
            if (m_Disposed)
            {
                annotation.Dispose();
                return;
            }

            // Disposing the old set first detaches its annotations from views and keyboard
            // handlers before the new set replaces it.
            ActionDisposable.DisposeAndClear(ref LatestAnnotation);
            LatestAnnotation = annotation;

            foreach (var provider in AnnotationProviders)
                provider.OnAnnotationsChanged();
        }, DispatchPriority.DefaultDispatcherPriority);
    }

    public DocumentPath SourceDocument => Owner.DocumentPath;

    /// <summary>
    /// Null when no set is installed; otherwise a new array copied from the set's dictionary on
    /// each read.
    /// </summary>
    public IOutlineLinkedCodeAnnotation[] Annotations => LatestAnnotation?.AnnotationArray;

    public IDisposable BeginEditHighlight(IEditStateRequest request)
    {
        return null;
    }

    public IDisposable BeginRangeOperation(SourceRange range, BrushKind brush, AnnotationRequestKind kind)
    {
        // Only line-number requests are remapped from old coordinates through the latest outline.
        // Without a set both ends become Invalid, the range fails IsValid and null is returned.
        // Other kinds pass the range through unchanged.
        if (kind == AnnotationRequestKind.LineNumber)
        {
            SourceCoordinates start = LatestAnnotation?.ConvertCoordinates(range.InclusiveStart) ?? SourceCoordinates.Invalid;
            SourceCoordinates end = LatestAnnotation?.ConvertCoordinates(range.ExclusiveEnd) ?? SourceCoordinates.Invalid;
            range = new SourceRange(start, end);
            if (!range.IsValid)
                return null;
        }

        return Owner.CodeAnnotationProvider.RegisterAnnotationProcessor(range, brush);
    }

    public void Dispose()
    {
        // Set before clearing so any callback already posted disposes its own set instead of
        // installing it.
        m_Disposed = true;
        ActionDisposable.DisposeAndClear(ref LatestAnnotation);
        Owner.OutlineTracker.Changed -= OnSourceChanged;
        Owner.OutlineAnnotationProvider = null;
    }

    public IOutlineLinkedCodeAnnotation GetAnnotationForNode(RootedSemanticOutlineNode outlineNode)
    {
        // Only OutlineNodeData nodes carry a key; their SourceRange is the same key that
        // RecordNodesByKey used to build the set.
        if (outlineNode.InnerNode is OutlineNodeData nodeData)
            return LatestAnnotation?.FindAnnotation(nodeData.SourceRange);
        return null;
    }

    IDisposable IExtensionScope<IAnnotationProvider>.BeginExtension(IAnnotationProvider provider)
    {
        // Notifying with null makes annotations that have no provider yet (m_Provider null) re-run
        // OnEditorChanged, so those with a view can now obtain a handler from the new provider.
        AnnotationProviders.Add(provider);
        LatestAnnotation?.NotifyEditorsChanged(null);
        return new ActionDisposable(() =>
        {
            // Remove fails on a second disposal, so notification and provider disposal happen only
            // once. Annotations whose handler came from this provider drop it and retry with the
            // remaining providers.
            if (AnnotationProviders.Remove(provider))
            {
                LatestAnnotation?.NotifyEditorsChanged(provider);
                provider.Dispose();
            }
        });
    }

    public RootedSemanticOutlineNode ResolveNode(VisitableNodeReference reference)
    {
        return LatestAnnotation?.WrappedOutline?.LookupNode(reference);
    }

    public void Refresh()
    {
        Owner.CodeAnnotationProvider.SyncImmediately();
    }

    public IKeyboardHandler AcquireEditor(RootedSemanticOutlineNode position, bool createIfMissing)
    {
        // A node from an older outline is looked up again in the current one and may become null.
        LatestAnnotation?.RebindNode(ref position);
        return (position?.AttachedAnnotation as OutlineAnnotationSet.LinkedCodeAnnotation)?.GetEditor(createIfMissing);
    }

    public WrappedSemanticOutline GetOutline()
    {
        // Local copy so the check and the read use the same set even if the field is replaced.
        var lastAn = LatestAnnotation;
        // Null when no set exists or its outline reports it is no longer up to date.
        if (lastAn == null || !lastAn.IsValid)
            return null;

        return lastAn.WrappedOutline;
    }

    private class OutlineAnnotationSet : IDisposable
    {
        private readonly SemanticOutlineAnnotationSource Owner;
        private ISemanticOutline Outline;
        public readonly WrappedSemanticOutline WrappedOutline;
        private readonly Dictionary<OutlineNodeKey, LinkedCodeAnnotation> m_Annotations;
        private HashSet<LinkedCodeAnnotation> m_ActiveAnnotations = new HashSet<LinkedCodeAnnotation>();

        public IOutlineLinkedCodeAnnotation[] AnnotationArray => m_Annotations.Values.ToArray();

        public bool IsValid => Outline.IsUpToDate;

        public OutlineAnnotationSet(SemanticOutlineAnnotationSource owner, ISemanticOutline outline)
        {
            Owner = owner;
            Outline = outline;
            // WrappedOutline may be null; the null check below then leaves the map empty and no
            // annotations are created.
            WrappedOutline = WrappedSemanticOutline.Wrap(outline.GetTopLevelOutline(-1));

            Dictionary<OutlineNodeKey, RootedSemanticOutlineNode> map = new Dictionary<OutlineNodeKey, RootedSemanticOutlineNode>();
            // Maps each reachable node's key to its node; with duplicate keys the last node
            // visited wins.
            if (WrappedOutline != null)
                RecordNodesByKey(WrappedOutline.TopLevelNodes, map);

            m_Annotations = new Dictionary<OutlineNodeKey, LinkedCodeAnnotation>();

            IEnumerable<ISourceOutlineNode> sourceNodes = outline.AnnotationIndex?.Nodes;
            // Annotations are made only for index nodes whose key matches a node in the wrapped
            // outline.
            if (sourceNodes != null)
                foreach (var a in sourceNodes)
                {
                    var node = map.GetOrDefault(a.Key);
                    if (node != null)
                    {
                        var wrapper = new LinkedCodeAnnotation(this, a, node);
                        m_Annotations[a.Key] = wrapper;
                    }
                }
        }

        private void RecordNodesByKey(RootedOutlineNodeCollection nodes, Dictionary<OutlineNodeKey, RootedSemanticOutlineNode> output)
        {
            foreach (var node in nodes.AllNodes)
            {
                if (node.InnerNode is OutlineNodeData nodeData)
                    output[nodeData.SourceRange] = node;

                // Children of DoNotRecurse nodes are not mapped, so they never get annotations.
                if ((node.Flags & SemanticOutlineNodeFlags.DoNotRecurse) == 0)
                    RecordNodesByKey(node.ChildNodes, output);
            }
        }

        public IOutlineLinkedCodeAnnotation FindAnnotation(OutlineNodeKey key)
        {
            return m_Annotations?.GetOrDefault(key);
        }

        public void Dispose()
        {
            ActionDisposable.DisposeAll(m_Annotations.Values);
        }

        internal void NotifyEditorsChanged(IAnnotationProvider provider = null)
        {
            foreach (var a in m_Annotations.Values)
                a.OnProviderChanged(provider);
        }

        public void RebindNode(ref RootedSemanticOutlineNode node)
        {
            if (node == null)
                return;

            // Compared by outline identity; a node already from this outline is kept as is.
            if (node.OptionalOutline != WrappedOutline)
                node = WrappedOutline?.LookupNode(node.ToLookup());
        }

        public SourceCoordinates ConvertCoordinates(SourceCoordinates coordinates)
        {
            return Outline.TranslateCoordinates(coordinates, SnapSupport.MappingMode.TranslateOldCoordinates);
        }

        public class LinkedCodeAnnotation : IOutlineLinkedCodeAnnotation, IDisposable, IAnnotationLink
        {
            private OutlineAnnotationSet m_Owner;
            private ISourceOutlineNode m_SourceNode;
            private IKeyboardHandler m_Editor;
            private IAnnotationProvider m_Provider;
            private IEditorView2 m_View;
            private readonly RootedSemanticOutlineNode m_Node;

            public LinkedCodeAnnotation(OutlineAnnotationSet owner, ISourceOutlineNode sourceNode, RootedSemanticOutlineNode node)
            {
                m_Owner = owner;
                m_SourceNode = sourceNode;
                m_SourceNode.EditorChanged += OnEditorChanged;
                m_Node = node;
                // Back-pointer read by AcquireEditor to get from a node to its annotation.
                OutlineNode.AttachedAnnotation = this;
                // Syncs with a view that already exists when the annotation is created.
                OnEditorChanged(m_SourceNode, m_SourceNode.Editor);
            }

            private void OnEditorChanged(ISourceOutlineNode sender, IEditorView2 view)
            {
                // Unsubscribing from the previous view first keeps each surface to one click
                // handler.
                if (m_View != null)
                    m_View.Surface.HandleAIUIClick -= OnAIUIClick;

                m_View = view;

                if (m_View != null)
                    m_View.Surface.HandleAIUIClick += OnAIUIClick;

                if (view != null)
                {
                    // With a view, a handler is created if missing and made the keymap. Removing
                    // before adding keeps one KeyPressed subscription across repeated calls.
                    // Replaying LastEvent pushes the handler's current state into the view model.
                    m_Owner.m_ActiveAnnotations.Add(this);
                    IKeyboardHandler handler = GetEditor(true);
                    if (handler != null)
                    {
                        handler.ActiveKeymap = this;
                        handler.KeyPressed -= OnKeyPressed;
                        handler.KeyPressed += OnKeyPressed;
                        OnKeyPressed(handler, handler.LastEvent);
                    }
                }
                else
                {
                    // Without a view the handler is detached but kept; only Dispose or a matching
                    // OnProviderChanged disposes it.
                    m_Owner.m_ActiveAnnotations.Remove(this);
                    IKeyboardHandler handler = m_Editor;
                    if (handler != null)
                    {
                        handler.KeyPressed -= OnKeyPressed;
                        handler.ActiveKeymap = null;
                    }
                }
            }

            private void OnAIUIClick(ClickArgs2 args)
            {
                // Clicks reach an existing handler only; none is created here.
                m_Editor?.HandleKey(args, PortableKeyboard.GetCurrentKeyModifiers());
            }

            private void OnKeyPressed(IKeyboardHandler sender, MemoryUsageInfo state)
            {
                m_SourceNode?.Editor?.Surface?.Model.AttachHighLevelEditState(state);
            }

            public RootedSemanticOutlineNode OutlineNode => m_Node;
            public OutlineNodeKey Key => m_SourceNode.Key;

            public void Dispose()
            {
                m_SourceNode.EditorChanged -= OnEditorChanged;
                // Runs the no-view path so handlers and the active-set entry are removed before
                // the editor is disposed.
                OnEditorChanged(m_SourceNode, null);
                ActionDisposable.DisposeAndClear(ref m_Editor);
            }

            public IKeyboardHandler GetEditor(bool createIfMissing)
            {
                // With createIfMissing false this never creates a handler and may return null.
                if (m_Editor != null || !createIfMissing)
                    return m_Editor;

                // Stops at the first provider that returns a handler. m_Provider holds the last
                // provider tried, even if none returned one. With no providers the result is null.
                foreach (var provider in m_Owner.Owner.AnnotationProviders)
                {
                    if (m_Editor != null)
                        break;
                    m_Provider = provider;
                    m_Editor = provider.CreateHandler(OutlineNode);
                    m_SourceNode?.Editor?.Surface?.Model.AttachHighLevelEditState(null);
                }
                return m_Editor;
            }

            public void OnProviderChanged(IAnnotationProvider provider)
            {
                // Only the annotation whose handler came from this provider drops it and clears
                // the model's edit state. Every annotation then re-syncs with its current view,
                // which may create a new handler.
                if (provider == m_Provider)
                {
                    m_SourceNode.Editor?.Surface?.Model.AttachHighLevelEditState(null);
                    ActionDisposable.DisposeAndClear(ref m_Editor);
                }

                OnEditorChanged(m_SourceNode, m_SourceNode.Editor);
            }

            public void ShowPopup(ClickArgs2 target, PopupArgs args)
            {
                // The presenter comes from the host's latest UI provider. It is shown only if one
                // is created and a view is attached.
                UIElement popup = m_Owner.Owner.Owner.OwnerPackage.LatestVisualStudioHost.LatestUIProvider.CreatePresenter(args.HostElement);
                if (popup != null)
                    m_View?.Surface.ShowAIPopup(target, args, popup);
            }
        }
    }
}
