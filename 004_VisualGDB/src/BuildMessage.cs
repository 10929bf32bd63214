using ZalmeZa.Parsing.BuildLog;

/// <summary>
/// An error, warning or note that a build message parser read from the build log, with its
/// location and the notes attached to it.
/// </summary>
public struct BuildMessage
{
	public ParsedBuildMessageType Type;
	public LogSource Location;
	public string Message;
	public MessageFlags PresentationOptions;

	/// <summary>
	/// The include chain that led to the file of the message, outermost last.
	/// </summary>
	public LogSource[] IncludedFrom;
	/// <summary>
	/// The enclosing scopes and template instantiation steps, as the compiler listed them.
	/// </summary>
	public BuildNote[] RequiredFrom;
	/// <summary>
	/// The call stack that CMake or the linker printed after the message.
	/// </summary>
	public BuildNote[] CallStack;

	/// <summary>
	/// The tool's own category of the message, e.g. "-Wunused-variable".
	/// </summary>
	public string SourceSpecificIDCategory;
	/// <summary>
	/// The tool's own message number, e.g. "Pe177" or "L6218E".
	/// </summary>
	public string SourceSpecificIDPrefix;
	public string CompilerToolName;

	public ParsedBuildMessageType Level => Type;

	public string Text { get => Message; set => Message = value; }

	public MessageFlags Options => PresentationOptions;

	public LogSource[] InclusionStack => IncludedFrom;

	/// <summary>
	/// The entities the message is about: the first names the entity, the rest tell it apart.
	/// </summary>
	public BuildNote[] References => RequiredFrom;

	public BrushKind2 Brush
	{
		get
		{
			switch (Type)
			{
				case ParsedBuildMessageType.Error: return BrushKind2.Error;
				case ParsedBuildMessageType.Warning: return BrushKind2.Warning;
				default: return BrushKind2.Note;
			}
		}
	}

	/// <summary>
	/// The message in the form that the IDE's output window turns into a task: "file(line,col):
	/// error: text", or "error: text" when it has no location.
	/// </summary>
	public override string ToString()
	{
		string type = Type.ToString().ToLower();
		if (SourceSpecificIDPrefix != null)
			type += " " + SourceSpecificIDPrefix;
		string text = type + ": " + Message;
		return Location.bValid ? (Location + ": " + text) : text;
	}
}
