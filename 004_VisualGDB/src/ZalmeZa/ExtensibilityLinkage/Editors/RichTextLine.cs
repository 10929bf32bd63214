namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// A completion description that is only text (a snippet's title and description, a CMake
    /// variable's value), with no extra text and no action.
    /// </summary>
    public class RichTextLine : CompletionDescription, IDescriptionHost
    {
        public RichTextLine(string text)
        {
            Description = text;
        }

        public static RichTextLine FromPlainText(string text) => new RichTextLine(text);

        public string Description { get; }

        public string ExtraText => null;

        public string ActionText => null;

        public void Execute()
        {
        }
    }
}
