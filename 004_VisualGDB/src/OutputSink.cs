/// <summary>
/// Where the tasks of an AI step are reported while the step runs (MultiStepProgress, handed on
/// in ProjectSnapshot2 to the debugger's reply processing).
/// </summary>
public interface OutputSink
{
}
