/// <summary>
/// The editing parameters that the editor hands to a document's language with a smart edit (an
/// indentation or an inserted text).
/// </summary>
public class CompletionRequest
{
}
