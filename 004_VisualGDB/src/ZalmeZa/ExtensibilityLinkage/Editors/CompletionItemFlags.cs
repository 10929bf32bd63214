using System;

namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// How an entry of a completion list is shown and ranked.
    /// </summary>
    [Flags]
    public enum CompletionItemFlags
    {
        None = 0,

        /// <summary>
        /// Listed ahead of the other entries of the same priority.
        /// </summary>
        Preferred = 1,

        /// <summary>
        /// Kept in the list but not matched against the typed text.
        /// </summary>
        HiddenFromFilter = 2,

        /// <summary>
        /// Shown greyed out (a weaker suggestion, such as one found in a fallback location).
        /// </summary>
        Dimmed = 4,
    }
}
