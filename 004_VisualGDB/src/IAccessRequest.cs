/// <summary>
/// The buffer that a completed check parse reports to (016's CodeSource hands it to
/// ICheckResult.Report): the editor session of the checked view.
/// </summary>
public interface IAccessRequest
{
	EditorSession Buffer { get; }
}
