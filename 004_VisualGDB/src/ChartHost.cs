/// <summary>
/// What holds a LiveVariablesViewer: told whether the viewer is zoomed in, so that it can offer
/// zooming out.
/// </summary>
public interface ChartHost
{
	bool CanZoomOut { get; set; }
}
