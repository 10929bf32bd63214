/*
 * Command kinds numbered zero to three, passed to the ISourceFile auto-brace and mode calls.
 */
using CppProjectEngine.Interfaces;
using ZalmeZa.Editor.Bufferization.Stateless;

public enum CommandKind
{
    None = 0,
    Simple = 1,
    Full = 2,
    Extended = 3
}
