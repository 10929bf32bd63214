namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// Why a completion list asks for an entry's description.
    /// </summary>
    public enum TextChangeReason
    {
        Default,
    }
}
