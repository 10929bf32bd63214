/// <summary>
/// What a long job of the AI engine's IDE host (a symbol search, an outline, an error scan) asks
/// whether its caller still wants it: it stops once IsCancellationRequested returns true.
/// </summary>
public interface ErrorReportingContext
{
	bool IsCancellationRequested();
}
