using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The outline of one parsed source file as code sense last saw it: its nodes, the lines it
/// holds and the parsed token at a position.
/// </summary>
public interface ISemanticOutline
{
	string FilePath { get; }

	/// <summary>
	/// The file has not changed since the outline was made.
	/// </summary>
	bool IsUpToDate { get; }

	bool HasLine(int line);

	/// <summary>
	/// The parsed token at a position.
	/// </summary>
	LineStatus GetLineStatus(SourceCoordinates coordinates);

	List<OutlineNode> GetOutlineNodes();

	/// <summary>
	/// The scopes and members that the navigation bar lists (NavigationInfo.CreateIndex of the
	/// parsed file); null when the file's entity data could not be read.
	/// </summary>
	NavigationInfo.NavigationNode Navigation { get; }

	/// <summary>
	/// What the engine reported when it parsed the file.
	/// </summary>
	DependencyReader.ParseResults Results { get; }

	/// <summary>
	/// The entities that the engine exported for the file; null when it exported none.
	/// </summary>
	ParsedDocument Document { get; }

	/// <summary>
	/// The errors and warnings of the parse, as the editor's markers and the error list show them
	/// for the file open in the buffer.
	/// </summary>
	MemberInfo[] GetEntries(EditorContext file, EditorSession buffer);

	/// <summary>
	/// The task comments of the parsed text.
	/// </summary>
	ParserDiagnostic[] SectionList { get; }

	/// <summary>
	/// The byte offset of a position of the parsed text.
	/// </summary>
	int ToOffset(SourceCoordinates coordinates, SnapSupport.MappingMode mode);

	/// <summary>
	/// Moves a byte offset that the engine gave for a file to the same place in the file's text as
	/// it is now (text); offsets of other files than the parsed one stay.
	/// </summary>
	void AdjustOffset(string file, ref int offset, SourceText text);
}
