/// <summary>
/// The icon of a tool window: its position in the package's tool-window bitmap strip (bitmap
/// resource 300 of the package).
/// </summary>
public enum ToolWindowImage
{
	Bookmark,
	Browser,
	Chart,
	CodeClass,
	CodeExplorer,
	CodeParameterList,
	Console,
	Editor,
	FileCMake,
	Find,
	Folder,
	MongoConfigServer,
	MongoGroup,
	Open,
	Output,
	Registers,
	Stop,
	Terminal,
	Tracing,
}
