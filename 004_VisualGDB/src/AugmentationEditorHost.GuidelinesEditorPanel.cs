using ObroVex.GUI.Models.Augmentations;

public partial class AugmentationEditorHost
{
    /// <summary>
    /// The guidelines editor last opened; SaveCurrent saves it, and its unsaved state is the
    /// host's IsDirty.
    /// </summary>
    private GuidelinesEditorPanel Guidelines;

    private class GuidelinesEditorPanel : SnippetEditorBase
    {
        private readonly AugmentationEditorHost _Owner;
        private readonly GuidelineTreeRoot _Adapter;

        public GuidelinesEditorPanel(AugmentationEditorHost owner, string name, GuidelineTreeRoot adapter) : base(owner._Access, name, adapter)
        {
            _Owner = owner;
            _Adapter = adapter;
            EmbeddedPresenter = new ObroVex.GUI.Augmentations.AIGuidelineEditingPage(adapter);
        }

        protected override void PersistSnippets()
        {
            // The global-scope guidelines are written first, then the workspace ones.
            _Adapter.SaveToSheet(Context.GlobalSettings.Guidelines, EditableSnippetScope.Global);
            _Adapter.SaveToSheet(Context.WorkspaceSettings.Guidelines, EditableSnippetScope.Workspace);
        }

        protected override void OnIsUnsavedChanged()
        {
            base.OnIsUnsavedChanged();
            // The host tracks the unsaved state of its current guidelines editor only.
            if (_Owner.Guidelines == this)
                _Owner.IsDirty = IsUnsaved;
        }

        /// <summary>
        /// Detaches from the host only while this is still its current editor, so a newer
        /// editor's state is kept.
        /// </summary>
        public override void Dispose()
        {
            if (_Owner.Guidelines == this)
            {
                _Owner.Guidelines = null;
                _Owner.IsDirty = false;
            }
            base.Dispose();
        }
    }
}
