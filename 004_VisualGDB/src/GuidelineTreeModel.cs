/*
 * Builds an editable tree of AI guidelines from the global guideline set and, when one exists, the
 * workspace set, then writes edits back one scope at a time. Each guideline node keeps its body
 * and, on save, copies its edited name, text, details and language into it. With visibility
 * overrides on, a check state that differs from the body's own enabled flag is kept in a
 * dictionary keyed by guideline id, and the body is left unchanged. LoadReferences fills that
 * dictionary from a reference list, and GetReferences turns checked guidelines back into
 * references. Only check changes made by the user raise Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using MeldeTia.Tools;

internal partial class GuidelineTreeModel : uo1
{
	readonly List<GuidelineNode> _guidelines = new List<GuidelineNode>();
	/// <summary>
	/// Null unless the constructor got useVisibilityOverrides true. Maps a guideline id to a check
	/// state that replaces the body's enabled flag for display and references.
	/// </summary>
	readonly Dictionary<Guid, bool> _visibilityOverrides;

	public GuidelineTreeModel(jb3 context, string preselectedSubType, bool useVisibilityOverrides) : base(context)
	{
		if (useVisibilityOverrides)
			_visibilityOverrides = new Dictionary<Guid, bool>();

		var globalGuidelines = context.h.c.d.b;
		var builder = new GuidelineTreeBuilder(this, preselectedSubType);
		// The global set is always loaded. The workspace set is loaded only when every link of the
		// context chain yields a value.
		builder.c(Tree.e1, globalGuidelines, null, EditableSnippetScope.Global);

		var workspaceGuidelines = context.x2.c?.d?.b;
		if (workspaceGuidelines.HasValue)
			builder.c(Tree.e1, workspaceGuidelines.Value, null, EditableSnippetScope.Workspace);

		n(Tree.e1, true);
		foreach (uo1.u row in Tree.e1)
			row.n();
	}

	public void ApplyChanges(si5<AIGuidelineSheet> sheet, EditableSnippetScope scope)
	{
		if (sheet == null)
			return;

		// The collection carries the target scope. Nodes of another scope skip themselves in
		// WriteTo, so global and workspace sheets need separate calls.
		var collection = new uo1.a1<AIGuidelineBody>(default(hd4<AIGuidelineBody>.a), scope);
		foreach (uo1.u item in Tree.e1)
			(item as uo1.l<AIGuidelineBody>)?.WriteTo(collection);

		// Replaces the sheet's whole guideline set with the collected bodies, then calls m on the
		// sheet.
		sheet.d.b = collection.b();
		sheet.m();
	}

	/// <summary>
	/// s.b yields a group named "&lt;New group&gt;". s.c yields an enabled guideline with a fresh
	/// Guid and the scope from p(). Any other item type throws ArgumentException.
	/// </summary>
	protected override uo1.u CreateItem(uo1.s itemType, uo1.u parent)
	{
		switch (itemType)
		{
		case uo1.s.b:
			return new uo1.q<AIGuidelineBody>(this, new hd4<AIGuidelineBody>.a { b = "<New group>" }, parent);

		case uo1.s.c:
			return new GuidelineNode(this, new hd4<AIGuidelineBody>.d
			{
				e = "<New guideline>",
				b = Guid.NewGuid(),
				gtf = true
			}, parent, p());
		default:
			throw new ArgumentException($"Unsupported ItemType: {itemType}", nameof(itemType));
		}
	}

	/// <summary>
	/// Automatically updates visibility checkboxes.
	/// </summary>
	internal void LoadReferences(AIGuidelineSheet.AIGuidelineReference[] references)
	{
		// Needs a model built with useVisibilityOverrides true, since otherwise the dictionary is
		// null. Previous overrides are always discarded, even when references is null.
		_visibilityOverrides.Clear();
		if (references != null)
		{
			// Keyed by the reference's a, which ToReference fills from the guideline id, so
			// lookups match guidelines by id.
			var dict = references.ToOverridingDictionary(r => r.a);
			foreach (var existing in _guidelines)
			{
				AIGuidelineSheet.AIGuidelineReference found = null;
				// Only mismatches are stored. For example, an enabled guideline missing from the
				// references gets false, and a disabled one that is referenced gets true. Other
				// guidelines get no entry and show their body flag.
				if (!dict.TryGetValue(existing.GuidelineId, out found))
				{
					if (existing.IsEnabled)
						_visibilityOverrides[existing.GuidelineId] = false;
					continue;
				}

				if (!existing.IsEnabled)
					_visibilityOverrides[existing.GuidelineId] = true;
			}
		}

		foreach (uo1.u row in Tree.e1)
			row.n();
	}

	public AIGuidelineSheet.AIGuidelineReference[] GetReferences()
	{
		// A null (indeterminate) check state counts as unchecked, so only fully checked guidelines
		// become references.
		return _guidelines.Where(g => g.VisibleCheckState.GetValueOrDefault()).ArraySelect(g => g.ToReference());
	}

	public void SelectNode(tn4 target)
	{
		if (target == null)
			return;

		// FindNode matches by guideline id, so the first top-level root holding a node with that
		// id supplies the selection.
		if(target.c is GuidelineNode guideline)
		{
			foreach(var root in Tree.e1.OfType<uo1.l<AIGuidelineBody>>())
			{
				var node = root.FindNode(guideline);
				if(node != null)
				{
					Tree.SelectedNode = node;
					break;
				}
			}
		}
		else if (target.a)
			j(uo1.s.c);
	}

	public override string Title
	{
		get
		{
			return "AI Guidelines";
		}
	}

	public event EventHandler Changed;

	protected override void OnItemChecked(uo1.u item, bool? state, bool byUser)
	{
		base.OnItemChecked(item, state, byUser);
		// Programmatic check updates, such as those after LoadReferences, do not raise Changed.
		if (byUser)
			Changed?.Invoke(this, EventArgs.Empty);
	}

	public int CountGuidelines()
	{
		// Uses the same test as GetReferences, so the count equals the length of the array it
		// returns.
		return _guidelines.Count(g => g.VisibleCheckState.GetValueOrDefault());
	}

	public bool HasGuidelines()
	{
		return _guidelines.Count > 0;
	}

	private class GuidelineTreeBuilder : uo1.z<AIGuidelineBody>
	{
		readonly GuidelineTreeModel _model;

		public GuidelineTreeBuilder(GuidelineTreeModel model, string preselectedSubType) : base(model, preselectedSubType)
		{
			_model = model;
		}

		/// <summary>
		/// Gives each guideline body found by the base builder its own GuidelineNode, tagged with
		/// the scope of the set it came from.
		/// </summary>
		protected override uo1.u CreateNode(uo1.u parent, hd4<AIGuidelineBody>.d body, EditableSnippetScope scope)
		{
			return new GuidelineNode(_model, body, parent, scope);
		}
	}

	private partial class GuidelineNode : uo1.l<AIGuidelineBody>, IEditableGuidelineNode, vy4, cs1, MeldeTia.Trees.Presentable.IEditableTreeNode, bu1, s62
	{
		GuidelineTreeModel _model;
		hd4<AIGuidelineBody>.d _body;
		EditableSnippetScope _scope;
		tj _language;
		string _name;
		string _primaryText;
		string _details;

		public Guid GuidelineId => _body.b;

		public bool IsEnabled => _body.gtf;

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
		/// An override wins when the dictionary exists and holds the id. Otherwise, including when
		/// overrides are off, the body's enabled flag decides.
		/// </summary>
		protected override bool? ComputeChecked()
		{
			bool visible = false;
			if (_model._visibilityOverrides?.TryGetValue(_body.b, out visible) ?? false)
				return visible;
			return _body.gtf;
		}

		public override object Icon { get => AISnippetIcons.Guideline; }

		public override string Name { get => _name; set { _name = value; OnEdited(); OnPropertyChanged(nameof(Name)); } }

		public string PrimaryText
		{
			get => _primaryText;

			set
			{
				_primaryText = value;
				OnEdited();
				OnPropertyChanged(nameof(PrimaryText));
			}
		}

		public string Details
		{
			get => _details;

			set
			{
				_details = value;
				OnEdited();
				OnPropertyChanged(nameof(Details));
			}
		}

		protected override void OnEdited()
		{
			base.OnEdited();
			_model.o();
		}

		public override void WriteTo(uo1.a1<AIGuidelineBody> collection)
		{
			// Bodies of another scope are left out, so they stay absent from this sheet's
			// collection.
			if (CurrentScope != collection.d)
				return;

			_body.e = _name;
			_body.a.PrimaryText = _primaryText;
			_body.a.Details = _details;
			_body.c = _language.b;

			// With overrides on, the body's enabled flag is never changed here. A check state
			// equal to it removes the entry, and a different one is stored, e.g. an enabled body
			// left unchecked stores false. Without overrides, the check state becomes the body's
			// flag.
			bool visible = VisibleCheckState.GetValueOrDefault();
			if (_model._visibilityOverrides != null)
			{
				if (visible == _body.gtf)
					_model._visibilityOverrides.Remove(_body.b);
				else
					_model._visibilityOverrides[_body.b] = visible;
			}
			else
				_body.gtf = visible;

			// Every node of the matching scope adds its body, whether edited or not.
			collection.e.Add(_body);
		}

		public override uo1.u FindNode(uo1.u node)
		{
			var other = node as GuidelineNode;
			// Matches by id, not by reference, so an equivalent node from another instance still
			// finds this one.
			if (other != null && other.GuidelineId == GuidelineId)
				return this;

			return base.FindNode(node);
		}

		public AIGuidelineSheet.AIGuidelineReference ToReference()
		{
			return new AIGuidelineSheet.AIGuidelineReference
			{
				b = _body.a,
				a = _body.b,
				gth = _body.e
			};
		}
	}
}
