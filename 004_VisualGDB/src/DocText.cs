/*
 * Wraps a serializable string that ToString returns unchanged.
 */
using System;

[Serializable]
public struct DocText
{
    public string Text;

    public DocText(string text)
    {
        Text = text;
    }

    public override string ToString()
    {
        return Text;
    }
}
