/// <summary>
/// Holds either text or a callback; each constructor leaves the other field at its default.
/// </summary>
public struct TextOrCallback<TCallback>
{
    public string Text;
    public TCallback Callback;

    public TextOrCallback(string text)
    {
        Text = text;
        Callback = default(TCallback);
    }

    public TextOrCallback(TCallback callback)
    {
        Text = null;
        Callback = callback;
    }
}
