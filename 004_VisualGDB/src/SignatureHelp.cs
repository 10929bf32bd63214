/// <summary>
/// A parsed call that the C++ language service shows signature help and edits for; the language
/// service's CreateSignatureHelp hands out a coded tracepoint (Tracepoint) as one.
/// </summary>
public abstract class SignatureHelp
{
}
