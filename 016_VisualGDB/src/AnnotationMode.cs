/// <summary>
/// How an annotation source shows in a file (OverLineAnnotatable.GetMode): not at all; at the lines
/// it names; or, for annotations of generated text such as disassembly, at the lines it names
/// followed through the edits made since (AdornmentTracker).
/// </summary>
public enum AnnotationMode
{
	Hidden,
	Normal,
	Assembly,
}
