/// <summary>
/// Pairs a text with an optional translation and stores the translation only when it differs from
/// the original, so Text falls back to Original while Key and ToString always use Original.
/// Translate runs the text through the session model's expression preprocessor; if that throws, the
/// result keeps no translation and carries the exception message in Error.
/// </summary>
public struct LocalizedString
{
    public string Original;
    public string Translation;
    /// <summary>
    /// Why the text could not be translated (Translate), or null.
    /// </summary>
    public string Error;
    public string Text
    {
        get
        {
            return this.Translation ?? this.Original;
        }
    }
    public LocalizedString(string original)
    {
        this.Translation = null;
        this.Original = original;
    }
    public LocalizedString(string original, string translation)
    {
        this.Translation = null;
        this.Original = original;
        if (translation != original)
        {
            this.Translation = translation;
        }
    }
    public string Key
    {
        get
        {
            return this.Original;
        }
    }
    public bool IsSet
    {
        get
        {
            return this.Original != null;
        }
    }
    /// <summary>
    /// As a struct method this changes only the variable it is called on, not copies held
    /// elsewhere.
    /// </summary>
    public void SetTranslation(string translation)
    {
        if (translation == this.Original)
        {
            this.Translation = null;
            return;
        }
        this.Translation = translation;
    }
    public static LocalizedString Translate(string text, DebugSessionModel model)
    {
        try
        {
            string s = model.PreprocessExpression(text);
            return new LocalizedString(text, s);
        }
        catch (System.Exception ex)
        {
            return new LocalizedString(text) { Error = ex.Message };
        }
    }
    public override string ToString()
    {
        return this.Original;
    }
}
