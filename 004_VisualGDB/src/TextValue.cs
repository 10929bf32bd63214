/// <summary>
/// Only Primary is set by the constructor; the other two start as null.
/// </summary>
public struct TextValue
{
    public string Primary;
    public string Secondary;
    public string Tertiary;
    public TextValue(string baseName)
    {
        this.Primary = baseName;
        this.Secondary = null;
        this.Tertiary = null;
    }
}
