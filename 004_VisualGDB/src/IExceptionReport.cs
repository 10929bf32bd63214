/// <summary>
/// What a decoder made of the exception state of a stopped target: a one-line summary and the
/// decoded fields.
/// </summary>
public interface IExceptionReport
{
	string Summary { get; }
	IDisplayInfo[] Entries { get; }
}
