/*
 * Builds and caches two lookup catalogs from the global and workspace settings: a technique
 * dictionary and a quick-edit template tree. Each getter builds its catalog on its first call,
 * reading global content before workspace content. The catalog is kept until its cache field is
 * set back to null, which the editors do after saving. A missing settings root becomes a default
 * group, and the walkers replace its absent item and group arrays with empty ones.
 */
using ObroVex.Augmentations;
using System;
using System.Collections.Generic;

public partial class AugmentationEditorHost
{
    private Dictionary<string, TechniqueEntry> _Techniques;

    public Dictionary<string, TechniqueEntry> GetTechniques()
    {
        if (_Techniques == null)
        {
            // Keys compare case-insensitively, and the workspace tree is walked after the global
            // one, so a workspace technique replaces a global one with the same key, e.g. global
            // "Refactor" and workspace "@refactor".
            var dict = new Dictionary<string, TechniqueEntry>(StringComparer.InvariantCultureIgnoreCase);
            WalkReferenceTree(dict, (_Access.GlobalSettings.Techniques?.Data?.Root).GetValueOrDefault());
            WalkReferenceTree(dict, (_Access.WorkspaceSettings.Techniques?.Data?.Root).GetValueOrDefault());
            _Techniques = dict;
        }
        return _Techniques;
    }

    private TemplateTree _QuickEditSnippetCatalog;

    public TemplateTree GetTemplates()
    {
        if (_QuickEditSnippetCatalog == null)
        {
            var templates = new TemplateTree(null);
            var global = (_Access.GlobalSettings.QuickEditTemplates?.Data?.Root).GetValueOrDefault();
            templates.Load(global);

            var workspace = (_Access.WorkspaceSettings.QuickEditTemplates?.Data?.Root).GetValueOrDefault();
            templates.Load(workspace);

            // This runs after both loads, so a group left without any branch is dropped.
            templates.PruneEmpty();
            _QuickEditSnippetCatalog = templates;
        }

        return _QuickEditSnippetCatalog;
    }

    private void WalkReferenceTree(Dictionary<string, TechniqueEntry> dict, ItemTree<AITechniqueBody>.TreeGroup body)
    {
        foreach (var r in body.Items ?? new ItemTree<AITechniqueBody>.TreeItem[0])
        {
            // A non-empty TagName wins over Label, and items with neither are skipped.
            string key = string.IsNullOrEmpty(r.Body.TagName) ? r.Label : r.Body.TagName;
            // All leading '@' characters are stripped, so "@@Lint" is stored under "Lint".
            if (key != null)
                dict[key.TrimStart('@')] = new TechniqueEntry(r);
        }

        foreach (var child in body.Groups ?? new ItemTree<AITechniqueBody>.TreeGroup[0])
            WalkReferenceTree(dict, child);
    }

    public class TechniqueEntry
    {
        public readonly ItemTree<AITechniqueBody>.TreeItem Body;
        public TechniqueEntry(ItemTree<AITechniqueBody>.TreeItem r)
        {
            Body = r;
        }

        public AITechniqueSheet.AITechniqueReference Reference => new AITechniqueSheet.AITechniqueReference(Body);
    }
}
