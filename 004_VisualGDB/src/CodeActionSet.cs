using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The code actions that the editor offers in one open file (EditorContext.Actions): each action
/// is offered while the caret is in its span, one action for a span, and is taken away once it was
/// applied. The entities that an action gave an implementation to are remembered, so that no
/// action offers them again before the engine has parsed the new code.
/// </summary>
public class CodeActionSet
{
	readonly EditorContext _File;
	readonly List<CodeActionBase> _Actions = new List<CodeActionBase>();
	readonly HashSet<string> _Implemented = new HashSet<string>();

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

	public void Add(CodeActionBase action)
	{
		lock (_Actions)
			_Actions.Add(action);
	}

	/// <summary>
	/// Takes an action away (after it was applied, or when an edit broke its code).
	/// </summary>
	public void Remove(CodeActionBase action)
	{
		lock (_Actions)
			_Actions.Remove(action);
		(action as System.IDisposable)?.Dispose();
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
}
