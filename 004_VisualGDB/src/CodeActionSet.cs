using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The code actions that the editor offers in one open file (EditorContext.Actions): each action
/// is offered while the caret is in its span, one action for a span, and is taken away once it was
/// applied. The entities that an action gave an implementation to are remembered, so that no
/// action offers them again before the engine has parsed the new code. It is the file's smart tag
/// manager: the editor's smart tag backend, once attached, shows each offered action over its span
/// (a silent one hidden) and tells it when a tag went away.
/// </summary>
public class CodeActionSet : IUniversalSmartTagManager
{
	readonly EditorContext _File;
	readonly List<CodeActionBase> _Actions = new List<CodeActionBase>();
	readonly HashSet<string> _Implemented = new HashSet<string>();
	readonly Dictionary<CodeActionBase, ActionSmartTag> _Tags = new Dictionary<CodeActionBase, ActionSmartTag>();
	IUniversalSmartTagBackend _Backend;

	public CodeActionSet(EditorContext file)
	{
		_File = file;
	}

	/// <summary>
	/// The offered action whose span holds the position; null when none does.
	/// </summary>
	public CodeActionBase FindAt(SourceCoordinates position)
	{
		lock (_Actions)
			return _Actions.Find(a => a.ContainsCoordinates(position));
	}

	/// <summary>
	/// No offered action covers the start or the end of the range.
	/// </summary>
	public bool IsFree(SourceRange range)
	{
		return FindAt(range.InclusiveStart) == null && FindAt(range.ExclusiveEnd) == null;
	}

	/// <summary>
	/// Offers an action over the span that the editor marks for it.
	/// </summary>
	public void Add(CodeActionBase action, ActionError span, ISourceDocument document)
	{
		ActionSmartTag tag = new ActionSmartTag(action as IActionProvider, span, document);
		IUniversalSmartTagBackend backend;
		lock (_Actions)
		{
			_Actions.Add(action);
			_Tags[action] = tag;
			backend = _Backend;
		}
		if (backend != null)
			Show(backend, tag);
	}

	/// <summary>
	/// Takes an action away (after it was applied, or when an edit broke its code).
	/// </summary>
	public void Remove(CodeActionBase action)
	{
		ActionSmartTag tag;
		IUniversalSmartTagBackend backend;
		lock (_Actions)
		{
			_Actions.Remove(action);
			if (_Tags.TryGetValue(action, out tag))
				_Tags.Remove(action);
			backend = _Backend;
		}
		if (tag != null)
			backend?.RemoveDynamicTag(tag);
		(action as IDisposable)?.Dispose();
	}

	static void Show(IUniversalSmartTagBackend backend, ActionSmartTag tag)
	{
		if (tag.Provider == null || !tag.Span.Range.InclusiveStart.Valid)
			return;
		int start = tag.Document.GetPositionOf(tag.Span.Range.InclusiveStart);
		FlatSpan span = new FlatSpan { Start = start, Length = tag.Document.GetPositionOf(tag.Span.Range.ExclusiveEnd) - start };
		if (tag.Provider.IsSilent)
			backend.UpdateDynamicTag(tag, span, true);
		else
			backend.AddDynamicTag(tag, span);
	}

	public void OnBackendAttached(IUniversalSmartTagBackend backend)
	{
		ActionSmartTag[] tags;
		lock (_Actions)
		{
			_Backend = backend;
			tags = _Tags.Values.ToArray();
		}
		foreach (ActionSmartTag tag in tags)
			Show(backend, tag);
	}

	public void OnBackendDetached()
	{
		lock (_Actions)
			_Backend = null;
	}

	public void OnBackendException(Exception ex)
	{
		_File.Logger.LogException(ex, "while attaching the code actions to the editor", ProbeOptions.None);
	}

	/// <summary>
	/// The editor dropped a tag: its action is no longer offered.
	/// </summary>
	public void RemoveDynamicTag(IUniversalSmartTag tag)
	{
		CodeActionBase action;
		lock (_Actions)
		{
			action = _Tags.FirstOrDefault(t => t.Value == tag).Key;
			if (action == null)
				return;
			_Actions.Remove(action);
			_Tags.Remove(action);
		}
		(action as IDisposable)?.Dispose();
	}

	/// <summary>
	/// The entity (by its unique name) has a definition: one that an action wrote, or one the
	/// engine knows of.
	/// </summary>
	public bool HasImplementation(string uniqueName)
	{
		lock (_Implemented)
			if (_Implemented.Contains(uniqueName))
				return true;

		EntityReferences definitions = _File.CodeSense.GetReferences(_File.Handle, new SymbolInfo { Name = uniqueName }, FindOptions.Definitions);
		return definitions != null;
	}

	public void MarkImplemented(Document2.EntityEntry entity)
	{
		lock (_Implemented)
			_Implemented.Add(entity.k);
	}

	/// <summary>
	/// An offered action as the editor's smart tag: its menu entries, over the span it marks.
	/// </summary>
	class ActionSmartTag : IUniversalSmartTag
	{
		public readonly IActionProvider Provider;
		public readonly ActionError Span;
		public readonly ISourceDocument Document;

		public ActionSmartTag(IActionProvider provider, ActionError span, ISourceDocument document)
		{
			Provider = provider;
			Span = span;
			Document = document;
		}

		/// <summary>
		/// The action follows the edits of its document itself.
		/// </summary>
		public bool IsEphemeral => false;

		public IEnumerable<IUniversalSmartTagAction> Actions => Provider?.Actions?.Select(a => (IUniversalSmartTagAction)new ActionEntry(a));

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// One menu entry of an action as a smart tag action.
	/// </summary>
	class ActionEntry : IUniversalSmartTagAction
	{
		readonly ICodeAction _Action;

		public ActionEntry(ICodeAction action)
		{
			_Action = action;
		}

		public void Invoke() => _Action.Invoke();

		public bool Enabled => _Action.IsEnabled;

		public string Text => _Action.Caption;

		public System.Drawing.Image Image => null;

		public IUniversalSmartTagAction[] NestedActions => _Action.SubActions?.Select(a => (IUniversalSmartTagAction)new ActionEntry(a)).ToArray();
	}
}
