/// <summary>
/// The signature tip that a method-tip parse returns: the overloads of the called function, the
/// index of the parameter at the caret, and the brackets of the call. A tip stays valid while the
/// caret stays inside the same call on the same text.
/// </summary>
public interface OutlineInfo
{
    bool IsValidFor(int line, int column, string text);

    MethodOverload[] GetItems();

    int GetItemCount();

    DelimiterOptions GetDeclarationSource();
}
