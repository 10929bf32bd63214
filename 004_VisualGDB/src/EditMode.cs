/// <summary>
/// How an AI edit step quotes the files it sends: the mode is chosen per step from the session's
/// settings and passed on to the context builder and the tool sets.
/// </summary>
public enum EditMode
{
    /// <summary>Relevant excerpts of the selected scopes</summary>
    Default,
    /// <summary>As Default, but after the first step only scopes that were edited or added since are sent again</summary>
    DefaultForDebugger,
    /// <summary>Whole files, with the scopes filtered for merging</summary>
    PreferFullFiles,
    /// <summary>The latest versions of all files go in front of the messages instead of into the user prompt</summary>
    LatestVersionsFirst,
    /// <summary>Each snippet is quoted as an excerpt of its file</summary>
    Excerpt,
}
