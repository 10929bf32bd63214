/// <summary>
/// The go-to-definition result of a parse: resolves the request to the place to open.
/// </summary>
public interface IGoToProvider
{
    GoToOutcome GetDefinition(IGoToRequest request);
}
