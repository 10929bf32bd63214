public partial class AugmentationEditorNode : bj3, n2
{
    private partial class GuidelineEditorItem : k
    {
        public GuidelineEditorItem(AugmentationEditorNode owner, string title, GuidelineTreeRoot model) : base(owner.a1, title, model)
        {
            EmbeddedPresenter = new ObroVex.GUI.Augmentations.AIGuidelineEditingPage(model);
            this.a = model;
            this.b = owner;
        }

        protected override void RegisterScopes()
        {
            // Applies the global-scope snippets first, then the workspace-scope ones.
            a.ApplyChanges(gsa.h.c, ObroVex.GUI.Models.Augmentations.EditableSnippetScope.Global);
            a.ApplyChanges(gsa.x2.c, ObroVex.GUI.Models.Augmentations.EditableSnippetScope.Workspace);
        }

        protected override void UpdateUnsavedState()
        {
            base.UpdateUnsavedState();
            // The owner tracks unsaved state only for its current guideline page.
            if (b.q == this)
                b.t = IsUnsaved;
        }

        public override void Dispose()
        {
            // Detaches from the owner only if this page is still the active one, so a newer page's
            // state is kept.
            if (b.q == this)
            {
                b.q = null;
                b.t = false;
            }
            base.Dispose();
        }
    }

    private partial class TemplateEditorItem : k
    {
        public TemplateEditorItem(AugmentationEditorNode owner, string title, QuickEditTemplates tree) : base(owner.a1, title, tree)
        {
            this.b = owner;
            this.a = tree;
            EmbeddedPresenter = new ObroVex.GUI.Augmentations.AIEditTemplateEditingPage(tree);
        }

        protected override void RegisterScopes()
        {
            a.ApplyChanges(gsa.h.d, ObroVex.GUI.Models.Augmentations.EditableSnippetScope.Global);
            a.ApplyChanges(gsa.x2.d, ObroVex.GUI.Models.Augmentations.EditableSnippetScope.Workspace);
            // Clears the owner's g after applying the template changes.
            b.g = null;
        }
    }
}
