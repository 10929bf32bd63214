namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// A completion description with plain text and an action the popup offers as a link.
    /// </summary>
    public interface IDescriptionHost
    {
        string Description { get; }
        string ExtraText { get; }

        /// <summary>
        /// The link text of the action; null when there is none.
        /// </summary>
        string ActionText { get; }

        void Execute();
    }
}
