/*
 * Builds an editable tree of AI quick-edit templates from the global template set and, when
 * present, the workspace set, and writes edits back into the sheet for one scope at a time. The
 * constructor also reads IndexableNameSubtype by reflection to build the list of template filters
 * shown as Templates. Each template node keeps its body and, on save, writes its name, prompt,
 * type filter, language and check state into it. Unlike the guideline tree, there are no
 * visibility overrides: the check state is stored directly as the body's enabled flag.
 */
using MeldeTia.Tools;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalmeZa.SymbolIndexes;

internal partial class QuickEditTemplatesTree : uo1
{
	readonly vp2[] _templateFilters;

	public override string Title
	{
		get
		{
			return "Quick Edit Templates";
		}
	}

	public QuickEditTemplatesTree(jb3 context) : base(context)
	{
		// Takes only public static fields marked with zx. Each becomes a vp2 from the field name,
		// the attribute's b and the hf5 value for the subtype. Entries whose b is null are then
		// dropped.
		_templateFilters = typeof(IndexableNameSubtype)
			.GetFields(BindingFlags.Static | BindingFlags.Public)
			.Where(f => f.GetCustomAttributes(typeof(zx), false).Any())
			.Select(f => new vp2(f.Name, (f.GetCustomAttributes(typeof(zx), false).FirstOrDefault() as zx)?.b, hf5.a((IndexableNameSubtype)f.GetValue(null))))
			.Where(x => x.b != null).ToArray();

		var globalTemplates = context.h.d.d.b;
		var builder = new EditTemplateTreeBuilder(this);
		builder.c(Tree.e1, globalTemplates, null, EditableSnippetScope.Global);

		var workspaceTemplates = context.x2.d?.d?.b;
		// Workspace templates are added only when every link of the context chain yields a value.
		if (workspaceTemplates.HasValue)
			builder.c(Tree.e1, workspaceTemplates.Value, null, EditableSnippetScope.Workspace);

		n(Tree.e1, true);
		foreach (uo1.u row in Tree.e1)
			row.n();
	}

	public vp2[] Templates => _templateFilters;

	public void ApplyChanges(si5<AIQuickEditTemplateSheet> sheet, EditableSnippetScope scope)
	{
		if (sheet == null)
			return;

		// The collection is tied to one scope, and nodes of other scopes skip themselves, so each
		// sheet is saved by its own call.
		var collection = new uo1.a1<AIQuickEditTemplateBody>(default(hd4<AIQuickEditTemplateBody>.a), scope);
		foreach (uo1.u item in Tree.e1)
			(item as uo1.l<AIQuickEditTemplateBody>)?.WriteTo(collection);

		sheet.d.b = collection.b();
		sheet.m();
	}

	/// <summary>
	/// s.c creates an enabled template with a fresh Guid and the scope from p(). Any item type
	/// other than s.b or s.c throws ArgumentException.
	/// </summary>
	protected override uo1.u CreateItem(uo1.s itemType, uo1.u parent)
	{
		switch (itemType)
		{
		case uo1.s.b:
			return new uo1.q<AIQuickEditTemplateBody>(this, new hd4<AIQuickEditTemplateBody>.a { b = "<New group>" }, parent);

		case uo1.s.c:
			return new EditTemplateNode(this, new hd4<AIQuickEditTemplateBody>.d
			{
				e = "<New edit template>",
				b = Guid.NewGuid(),
				gtf = true
			}, parent, p());
		default:
			throw new ArgumentException($"Unsupported ItemType: {itemType}", nameof(itemType));
		}
	}


	#region Nested Classes
	sealed class EditTemplateTreeBuilder : uo1.z<AIQuickEditTemplateBody>
	{
		readonly QuickEditTemplatesTree _model;

		/// <summary>
		/// No preselected subtype is passed to the base builder.
		/// </summary>
		public EditTemplateTreeBuilder(QuickEditTemplatesTree model) : base(model, null)
		{
			_model = model;
		}

		protected override uo1.u CreateNode(uo1.u parent, hd4<AIQuickEditTemplateBody>.d body, EditableSnippetScope scope)
		{
			return new EditTemplateNode(_model, body, parent, scope);
		}
	}
	#endregion


	private partial class EditTemplateNode : uo1.l<AIQuickEditTemplateBody>, IEditableEditTemplateNode, vy4, cs1, MeldeTia.Trees.Presentable.IEditableTreeNode, bu1, s62
	{
		QuickEditTemplatesTree _model;
		hd4<AIQuickEditTemplateBody>.d _body;
		sk2 _entityTypeFilter;
		EditableSnippetScope _scope;
		tj _language;
		string _name;
		string _initialPrompt;

		public Guid TemplateId => _body.b;

		public bool IsEnabled => _body.gtf;

		public sk2 EntityTypeFilter { get { return _entityTypeFilter; } }

		public EditableSnippetScope CurrentScope
		{
			get => _scope;

			set
			{
				_scope = value;
				OnPropertyChanged(nameof(CurrentScope));
				OnEdited();
			}
		}

		public tj[] LanguageFilters => _model.i;

		public tj SelectedLanguageFilter
		{
			get => _language;

			set
			{
				_language = value;
				OnPropertyChanged(nameof(SelectedLanguageFilter));
				OnEdited();
			}
		}

		/// <summary>
		/// Reads only the body's flag, since this tree keeps no overrides.
		/// </summary>
		protected override bool? ComputeChecked()
		{
			return _body.gtf;
		}

		public override object Icon { get => ZalmeZa.Tools.GeneralizedSymbolType.Event; }

		public override string Name { get => _name; set { _name = value; OnEdited(); OnPropertyChanged(nameof(Name)); } }
		
		public string InitialPrompt
		{
			get => _initialPrompt;

			set
			{
				_initialPrompt = value;
				OnEdited();
				OnPropertyChanged(nameof(InitialPrompt));
			}
		}


		protected override void OnEdited()
		{
			base.OnEdited();
			_model.o();
		}

		public override void WriteTo(uo1.a1<AIQuickEditTemplateBody> collection)
		{
			// Templates of another scope are left out of this collection.
			if (CurrentScope != collection.d)
				return;

			_body.e = _name;
			// A new Simple instructions object holding the prompt text is assigned on every save,
			// replacing whatever instructions the body held.
			_body.a.Instructions = new AIQuickEditInstructions.Simple()
			{
				Instructions = _initialPrompt
			};
			_body.a.TypeFilter = EntityTypeFilter.c;
			_body.c = _language.b;

			// A null check state is saved as disabled.
			_body.gtf = VisibleCheckState.GetValueOrDefault();
			collection.e.Add(_body);
		}

		public override uo1.u FindNode(uo1.u node)
		{
			var other = node as EditTemplateNode;
			// Matches by template id, so an equivalent node from another instance is found as this
			// one.
			if (other != null && other.TemplateId == TemplateId)
				return this;

			return base.FindNode(node);
		}
	}
}
