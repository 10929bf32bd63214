namespace Dravidor.GUI.Portable.Converters
{
	/// <summary>
	/// The owner of a <see cref="LinearTreePresenterWithEvents"/>: it holds the node selected in
	/// the tree that the presenter shows.
	/// </summary>
	public interface IProjectReportController
	{
		GridItem SelectedNode { get; set; }
	}
}
