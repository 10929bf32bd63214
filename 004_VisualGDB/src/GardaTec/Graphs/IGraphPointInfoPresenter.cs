namespace GardaTec.Graphs
{
	/// <summary>
	/// The presenter that shows the information about a graph point, made by the handler of
	/// CreateGraphPointInfoPresenterEventArgs.
	/// </summary>
	public interface IGraphPointInfoPresenter
	{
	}
}
