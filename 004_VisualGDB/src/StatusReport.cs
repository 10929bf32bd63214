/*
 * Holds one status message for display: its text, a type, an optional progress fraction and
 * details that are built on demand. An exception report takes its text from the innermost
 * non-TargetInvocationException. Its details come from FormatException, which walks the
 * inner-exception chain, adds the loader exceptions of any ReflectionTypeLoadException, and puts
 * the assembly name and version first. A negative progress means indeterminate.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;

public class StatusReport
{
    private Func<string> detailsProvider;
    public readonly Exception Error;
    private readonly string text;
    private readonly double progress;
    /// <summary>
    /// Text-only constructors keep this Progress type, while the exception constructor overrides it
    /// with Error.
    /// </summary>
    private readonly MeldeTia.StatusReportType messageType = MeldeTia.StatusReportType.Progress;

    public StatusReport(Exception ex)
    {
        text = UnwrapTargetInvocation(ex).Message;
        Error = ex;
        messageType = MeldeTia.StatusReportType.Error;
        detailsProvider = FormatErrorDetails;
    }

    /// <summary>
    /// Progress stays 0 here, so these reports are not indeterminate.
    /// </summary>
    public StatusReport(MeldeTia.StatusReportType type, string text, Func<string> detailsProvider = null)
    {
        messageType = type;
        this.text = text;
        this.detailsProvider = detailsProvider;
    }

    /// <summary>
    /// The default of -1 marks the report as indeterminate.
    /// </summary>
    public StatusReport(string text, double progress = -1d)
    {
        this.text = text;
        this.progress = progress;
    }

    public StatusReport(string text, long done, long total)
    {
        this.text = text;
        // A zero or negative total yields -1 instead of dividing by it. For example, done 25 and
        // total 100 give 0.25.
        if (total <= 0L)
        {
            progress = -1d;
            return;
        }
        progress = done / (double)total;
    }

    public MeldeTia.StatusReportType MessageType
    {
        get { return messageType; }
    }

    public string Text
    {
        get { return text; }
    }

    public double Progress
    {
        get { return progress; }
    }

    public bool IsIndeterminate
    {
        get { return Progress < 0d; }
    }

    public bool HasDetails
    {
        get { return detailsProvider != null; }
    }

    public string Details
    {
        // The provider runs on every read, so exception details are reformatted each time. Details
        // is null when there is no provider.
        get { return detailsProvider?.Invoke(); }
    }

    private static string GetAssemblyVersionString()
    {
        AssemblyName name = Assembly.GetExecutingAssembly().GetName();
        return string.Format("{0} {1}", name.Name, name.Version);
    }

    /// <summary>
    /// Progress is ignored, so two updates with the same text and type count as the same message.
    /// </summary>
    public static bool AreSameMessage(StatusReport first, StatusReport second)
    {
        if (first == second)
            return true;
        if (first == null || second == null)
            return false;
        return first.Text == second.Text && first.MessageType == second.MessageType;
    }

    public static string FormatException(Exception ex, string header)
    {
        StringBuilder result = new StringBuilder();
        if (header != null)
            result.AppendLine(header);

        for (Exception current = ex; current != null; current = current.InnerException)
        {
            if (current != ex)
                result.AppendLine("------------------ Inner exception ------------------ ");

            result.AppendLine("------------------ " + current.GetType().FullName + " ------------------");
            result.AppendLine(FormatWithTrace(current));

            ReflectionTypeLoadException loadException = current as ReflectionTypeLoadException;
            if (loadException?.LoaderExceptions != null)
            {
                foreach (Exception loaderException in loadException.LoaderExceptions)
                {
                    // LoaderExceptions may hold null entries; these are skipped.
                    if (loaderException == null)
                        continue;
                    result.AppendLine("------------------ Loader exception ------------------");
                    result.AppendLine(FormatWithTrace(loaderException));
                }
            }
        }

        return result.ToString();
    }

    private static string FormatWithTrace(Exception ex)
    {
        try
        {
            // Each frame becomes Type.Method:ILoffset. If any step throws, such as a frame with no
            // declaring type, only ex.ToString() is returned.
            string trace = string.Join(", ", new StackTrace(ex).GetFrames()
                .Select(frame => string.Format("{0}.{1}:{2}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name, frame.GetILOffset()))
                .ToArray());
            return ex.ToString() + "\r\n   trace=[" + trace + "]";
        }
        catch
        {
            return ex.ToString();
        }
    }

    public static Exception UnwrapTargetInvocation(Exception ex)
    {
        Exception current = ex;
        // If a TargetInvocationException has no inner exception, current becomes null and the
        // original exception is returned instead.
        while (current is TargetInvocationException)
            current = current.InnerException;
        return current ?? ex;
    }

    private string FormatErrorDetails()
    {
        return FormatException(Error, GetAssemblyVersionString());
    }
}
