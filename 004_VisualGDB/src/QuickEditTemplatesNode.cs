using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndex;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;
using Dravidor;
using MeldeTia.Trees.Presentable;
using MeldeTia.Trees.Presentable.Textifiable;

internal partial class QuickEditTemplatesNode : QuickEditModuleBase
{
    private FilteredAICommandInfo[] EditableScopes;

    public override string Header => "Quick Edit Templates";

    public QuickEditTemplatesNode(IQuickEditTemplateSource provider) : base(provider)
    {
        // The scope list is built once per module from the public static fields of
        // IndexableNameSubtype that carry SymbolTypeAttribute. Entries whose Identifier comes out
        // null are dropped.
        EditableScopes = typeof(IndexableNameSubtype).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
            .Where(f => f.GetCustomAttributes(typeof(SymbolTypeAttribute), false).Any()).Select(f => new FilteredAICommandInfo(f.Name, 
            (f.GetCustomAttributes(typeof(SymbolTypeAttribute), false).FirstOrDefault() as SymbolTypeAttribute)?.Type,
            AICommandInfo.FromSubtype((IndexableNameSubtype)f.GetValue(null))))
            .Where(x => x.Identifier != null).ToArray();

        var src = provider.GlobalSettings.Value.QuickEditSettings.Templates;
        var factory = new EditTemplateFactory(this);
        // Global templates are added before workspace ones, so they come first in the tree.
        factory.AddChildrenNodes(Tree.Items, src, null, EditableSnippetScope.Global);

        // Workspace settings or their quick-edit section may be absent; in that case only global
        // templates are loaded.
        var src2 = provider.WorkspaceSettings.Value?.QuickEditSettings?.Templates;
        if (src2 != null)
            factory.AddChildrenNodes(Tree.Items, src2.Value, null, EditableSnippetScope.Workspace);

        // Visibility is settled for the whole tree before each node initializes from its model.
        RecursiveUpdateVisibilityState(Tree.Items, true);

        foreach (NodeWithTemplateTextBase node in Tree.Items)
            node.InitializeFromModel();
    }

    public FilteredAICommandInfo[] Scopes => EditableScopes;

    /// <summary>
    /// Rebuilds the template list for one scope only and replaces Templates wholesale. Modified is
    /// then raised so listeners pick up the change. A null setting is ignored.
    /// </summary>
    public void SaveToSheet(EditableSetting<AIQuickEditTemplateSheet> value, EditableSnippetScope target)
    {
        if (value == null)
            return;

        var collector = new WorkspaceTemplateCollector<AIQuickEditTemplateBody>(default(EditTemplateData<AIQuickEditTemplateBody>.Group), target);

        // Nodes that are not templates of this body type are skipped by the as-cast.
        foreach (NodeWithTemplateTextBase node in Tree.Items)
            (node as NodeWithTemplateText<AIQuickEditTemplateBody>)?.ApplyToSheet(collector);

        value.Value.Templates = collector.BuildResult();
        value.RaiseModified();
    }

    protected override NodeWithTemplateTextBase CreateNode(ItemType itemType, NodeWithTemplateTextBase parent)
    {
        NodeWithTemplateTextBase node;
        switch (itemType)
        {
            case ItemType.EditTemplateGroup:
                node = new EditTemplateGroupNode<AIQuickEditTemplateBody>(this, new EditTemplateData<AIQuickEditTemplateBody>.Group { NameInEditMode = "<New group>" }, parent);
                break;  
            case ItemType.EditTemplate:
                // A new template gets a fresh Guid, which FindEquivalentNode uses for matching. It
                // starts visible and takes the scope currently selected.
                node = new EditTemplateNode(this, new EditTemplateData<AIQuickEditTemplateBody>.Template
                {
                    NameInEditMode = "<New edit template>", Id = Guid.NewGuid(),
                    VisibilityState = true
                }, parent, CurrentActualScope());
                break;
            default:
                throw new ArgumentException($"Unsupported ItemType: {itemType}", nameof(itemType));
        }

        return node;
    }

    private class EditTemplateFactory : BaseScopedFactory<AIQuickEditTemplateBody>
    {
        private readonly QuickEditTemplatesNode Module;

        public EditTemplateFactory(QuickEditTemplatesNode module) : base(module, null)
        {
            this.Module = module;
        }

        protected override NodeWithTemplateTextBase AddNewNode(NodeWithTemplateTextBase parent, EditTemplateData<AIQuickEditTemplateBody>.Template data, EditableSnippetScope scope)
        {
            return new EditTemplateNode(Module, data, parent, scope);
        }
    }

    private partial class EditTemplateNode : NodeWithTemplateText<AIQuickEditTemplateBody>, IEditableEditTemplateNode, IPresentationObject, ICheckableNode, IEditableTreeNode, INamedNode, IScopedNode
    {
        public Guid TemplateId => Data.Id;
        public bool IsVisible => Data.VisibilityState;

        public ConfigNodeExternalFilter EntityTypeFilter => Filter;

        public EditableSnippetScope CurrentScope
        {
            get => Scope;
            // Changing the scope refreshes the model and preview, so the template is written by
            // the other scope's save on the next SaveToSheet.
            set
            {
                Scope = value;
                OnPropertyChanged(nameof(CurrentScope));
                UpdateInternalModelsFromUI();
            }
        }

        public LanguagePackageInfo[] LanguageFilters => MyConfigModule.NewItems;

        public LanguagePackageInfo SelectedLanguageFilter
        {
            get => _selectedLanguageFilter;
            set
            {
                _selectedLanguageFilter = value;
                OnPropertyChanged(nameof(SelectedLanguageFilter));
                UpdateInternalModelsFromUI();
            }
        }

        protected override bool? GetTrueValue()
        {
            return Data.VisibilityState;
        }

        public override object Icon => GeneralizedSymbolType.Event;

        public override string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                UpdateInternalModelsFromUI();
                OnPropertyChanged(nameof(Name));
            }
        }

        public string InitialPrompt
        {
            get { return _initialPrompt; }
            set
            {
                _initialPrompt = value;
                UpdateInternalModelsFromUI();
                OnPropertyChanged(nameof(InitialPrompt));
            }
        }

        protected override void UpdateInternalModelsFromUI()
        {
            base.UpdateInternalModelsFromUI();
            MyConfigModule.UpdateTemplatesPreview();
        }

        /// <summary>
        /// A node whose scope differs from the collector's target contributes nothing. Saving the
        /// global sheet therefore never writes workspace templates, and the reverse also holds.
        /// </summary>
        public override void ApplyToSheet(WorkspaceTemplateCollector<AIQuickEditTemplateBody> output)
        {
            if (CurrentScope != output.Target)
                return;

            Data.NameInEditMode = _name;
            Data.Body.Instructions = new ObroVex.Augmentations.AIQuickEditInstructions.Simple
            {
                Instructions = _initialPrompt
            };

            Data.Body.TypeFilter = EntityTypeFilter.SubtypeFilter;
            Data.LanguageFilter = _selectedLanguageFilter.LanguageName;
            // An indeterminate check state is stored as not visible.
            Data.VisibilityState = VisibleCheckState.GetValueOrDefault();

            output.Collected.Add(Data);
        }

        public override NodeWithTemplateTextBase FindEquivalentNode(NodeWithTemplateTextBase externalReferenceNode)
        {
            var otherNode = externalReferenceNode as EditTemplateNode;
            // Two nodes with the same TemplateId are treated as the same template, even after a
            // rename.
            if (otherNode != null && otherNode.TemplateId == TemplateId)
                return this;

            return base.FindEquivalentNode(externalReferenceNode);
        }
    }
}
