/*
 * Receives one build log line in raw form, in Visual Studio-friendly form and, optionally, as a
 * structured message.
 */
namespace VisualGDB.Builder
{
    public interface IFormattedBuildLogLineSink
    {
        void OutputBuildMessage(string originalLine, string vsFriendlyLine, BuildMessage equivalentStructuredMessage = default(BuildMessage));
    }
}
