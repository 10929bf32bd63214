/*
 * Gives the editors a shared base that tracks unsaved edits to a snippet tree and saves them
 * through a subclass hook. Any TreeChanged event from the document marks the editor unsaved. Save
 * then calls PersistSnippets once, clears the flag and raises IsUnsavedChanged on each transition.
 * The two concrete editors write the tree into the global and workspace settings, then null the
 * owner's cached catalog so the next lookup rebuilds it.
 */
using ObroVex.GUI.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using System;
using GardaTec;

public partial class AugmentationEditorHost
{
    private abstract class SnippetEditorBase : LanguageServiceBase, IBuildable, ILineProvider, IDisposable
    {
        protected readonly AIEngine Context;
        public readonly SnippetTree Document;
        private bool _IsUnsaved;
        private object _EmbeddedPresenter;

        protected abstract void PersistSnippets();

        public SnippetEditorBase(AIEngine host, string name, SnippetTree document)
            : base(LoggerExtensions.ResolveVariable(host.SystematicNode, name.Replace(" ", "")))
        {
            Document = document;
            Context = host;
            document.TreeChanged += OnTreeChanged;
        }

        public bool IsUnsaved
        {
            get => _IsUnsaved;
            set
            {
                // Assigning the same value again returns here, so IsUnsavedChanged fires only on a
                // real change.
                if (_IsUnsaved == value)
                    return;
                _IsUnsaved = value;
                OnIsUnsavedChanged();
            }
        }

        protected virtual void OnIsUnsavedChanged()
        {
            IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
        }

        public string Title => Document.Title;

        public object EmbeddedPresenter
        {
            get => _EmbeddedPresenter;
            protected set => _EmbeddedPresenter = value;
        }

        public event SenderEventHandler2<IBuildable> IsUnsavedChanged;

        public override void Dispose()
        {
            // This is reached when the using block in ShowSnippetDialog ends.
            Document.OnInitialized();
        }

        public void Save()
        {
            // A save without pending changes does nothing and leaves the settings untouched.
            if (!IsUnsaved)
                return;
            PersistSnippets();
            IsUnsaved = false;
        }

        public void OnFocusStateChanged(FocusState state)
        {
        }

        private void OnTreeChanged(object sender, EventArgs e)
        {
            IsUnsaved = true;
        }
    }

    private class TechniqueEditor : SnippetEditorBase
    {
        private readonly AugmentationEditorHost _Owner;
        private readonly AITechniquesTree _Adapter;
        public TechniqueEditor(AugmentationEditorHost owner, string name, AITechniquesTree adapter) : base(owner._Access, name, adapter)
        {
            _Owner = owner;
            _Adapter = adapter;
            EmbeddedPresenter = new ObroVex.GUI.Augmentations.AITechniqueEditingPage(adapter);
        }

        protected override void PersistSnippets()
        {
            // Each call writes the tree into one sheet with that sheet's scope, global first and
            // then workspace.
            _Adapter.SaveToSheet(Context.GlobalSettings.Techniques, EditableSnippetScope.Global);
            _Adapter.SaveToSheet(Context.WorkspaceSettings.Techniques, EditableSnippetScope.Workspace);
            // Clearing the cache makes the next GetTechniques call rebuild the dictionary from the
            // saved sheets.
            _Owner._Techniques = null;
        }
    }

    private class TemplateEditor : SnippetEditorBase
    {
        private readonly AugmentationEditorHost _Owner;
        private readonly QuickEditTemplates _Adapter;
        public TemplateEditor(AugmentationEditorHost owner, string name, QuickEditTemplates adapter) : base(owner._Access, name, adapter)
        {
            _Owner = owner;
            _Adapter = adapter;
            EmbeddedPresenter = new ObroVex.GUI.Augmentations.AIEditTemplateEditingPage(adapter);
        }

        protected override void PersistSnippets()
        {
            _Adapter.WriteSheet(Context.GlobalSettings.QuickEditTemplates, EditableSnippetScope.Global);
            _Adapter.WriteSheet(Context.WorkspaceSettings.QuickEditTemplates, EditableSnippetScope.Workspace);
            // Clearing the cache makes the next GetTemplates call rebuild the template tree from
            // the saved sheets.
            _Owner._QuickEditSnippetCatalog = null;
        }
    }
}
