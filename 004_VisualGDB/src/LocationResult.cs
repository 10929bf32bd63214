using System.Linq;

/// <summary>
/// Where a go-to command jumps from the entities found at the caret (ParseRequestHandler): the
/// entity the user picks when several were found, at its first resolved reference of the kinds
/// searched (declarations, and definitions for a go-to-definition). A default outcome when there
/// is none.
/// </summary>
public class LocationResult : IGoToProvider
{
	readonly EntityReferences[] _References;
	readonly EditorContext _File;
	readonly ZalmeZa.Editor.Coordinates.SourceCoordinates _Position;

	public LocationResult(EntityReferences[] references, EditorContext file, ZalmeZa.Editor.Coordinates.SourceCoordinates position)
	{
		_References = references;
		_File = file;
		_Position = position;
	}

	public GoToOutcome GetDefinition(IGoToRequest request)
	{
		if (_References == null || _References.Length == 0)
			return default(GoToOutcome);

		EntityReferences entity = _References.Length == 1 ? _References[0] : _File.CodeSense.Host.Services.ShowEntitySelectionPopup(default(Dravidor.Editor.DataModel.EditorPoint), _References);
		CppSession.IncludeEntry target = entity?.References?.FirstOrDefault(r => r.IsResolved) ?? default(CppSession.IncludeEntry);
		if (target.File == null)
			return default(GoToOutcome);

		return new GoToOutcome(target.File, _File.CodeSense.GetSourceRangeForOffset(target.File, target.Line), null);
	}

	public override string ToString()
	{
		return _File.FilePath + ":" + _Position.OneBasedText;
	}
}
