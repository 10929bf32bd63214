/// <summary>
/// The result of a background check parse (the engine's outline reporter): the code source asks it
/// for the markers, errors and hidden regions of the checked buffer once the parse completes.
/// </summary>
public interface ICheckResult
{
    /// <summary>
    /// What the parse found in the buffer of the request: null when there is nothing to report.
    /// </summary>
    ProjectInfo2 Report(IAccessRequest request);
}
