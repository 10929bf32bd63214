/*
 * Lists four values named after the C++ jump and switch-label keywords.
 */
namespace CppEngine.Statements
{
    public enum FlowKind
    {
        Break,
        Continue,
        Case,
        Default,
    }
}
