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
}
