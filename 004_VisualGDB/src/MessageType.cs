/// <summary>
/// The severity of a diagnostic that the code-sense engine reports (CompileDiagnostic), in
/// clang's order.
/// </summary>
public enum MessageType
{
	Ignored = 0,
	Note = 1,
	Remark = 2,
	Warning = 3,
	Error = 4,
	Fatal = 5,
}
