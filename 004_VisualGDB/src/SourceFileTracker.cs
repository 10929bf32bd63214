using System;

/// <summary>
/// What the code sense of one open file last found (EditorContext.Tracker): the outline of its
/// last check parse and the references of the symbol last highlighted at the caret. Listeners hear
/// of each as it comes.
/// </summary>
public class SourceFileTracker
{
	readonly object _Lock = new object();
	ISemanticOutline _LastOutline;
	EntityReferences[] _LastReferences;

	public event Action<ISemanticOutline> UnitParsed;
	public event Action<EntityReferences[]> ReferencesFound;

	public ISemanticOutline LastOutline
	{
		get
		{
			lock (_Lock)
				return _LastOutline;
		}
	}

	public EntityReferences[] LastReferences
	{
		get
		{
			lock (_Lock)
				return _LastReferences;
		}
	}

	public void OnUnitParsed(ISemanticOutline outline)
	{
		lock (_Lock)
			_LastOutline = outline;
		UnitParsed?.Invoke(outline);
	}

	public void OnReferencesFound(EntityReferences[] references)
	{
		lock (_Lock)
			_LastReferences = references;
		ReferencesFound?.Invoke(references);
	}
}
