/// <summary>
/// Which severities of the language service's diagnostics go to the Error List.
/// </summary>
public struct ErrorListSettings
{
    public bool ShowErrors;
    public bool ShowWarnings;
    public bool ShowMessages;
}
