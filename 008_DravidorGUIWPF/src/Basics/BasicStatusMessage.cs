/*
 * A status report for the GUI: message text plus either a severity with optional, lazily built
 * details, or a progress fraction where any negative value means indeterminate. An exception
 * becomes an error message whose details are a sectioned report that walks the inner-exception
 * chain and, for type-load failures, each non-null loader exception.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Dravidor.GUI.WPF.Basics
{
    public class BasicStatusMessage
    {
        public BasicStatusMessage(Exception ex)
        {
            Text = ex.Message;
            MessageType = StatusReportType.Error;
            // The report is built only when Details is read, and rebuilt on every read; the
            // version line names the assembly that contains this class.
            _DetailsFetcher = () => GenerateExceptionReport(ex, ComputeVersionString());
        }

		private static string ComputeVersionString()
		{
			var asmName = Assembly.GetExecutingAssembly().GetName();
			return $"{asmName.Name} {asmName.Version}";
		}

		public BasicStatusMessage(StatusReportType type, string text, Func<string> detailsFetcher = null)
        {
            MessageType = type;
            Text = text;
            _DetailsFetcher = detailsFetcher;
        }

        public BasicStatusMessage(string text, double progress = -1)
        {
            Text = text;
            Progress = progress;
        }

        public BasicStatusMessage(string text, long value, long maxValue)
        {
            Text = text;
            // Turns a count into a fraction; for example, 25 of 100 gives 0.25. A zero or negative
            // maximum gives -1 (indeterminate), and the ratio is not clamped, so 150 of 100 gives
            // 1.5.
            if (maxValue <= 0)
                Progress = -1;
            else
                Progress = (double)value / maxValue;
        }

        public StatusReportType MessageType { get; }
        public string Text { get; }
        public double Progress { get; }
        public bool IsIndeterminate => Progress < 0;

        public bool HasDetails => _DetailsFetcher != null;
        public string Details => _DetailsFetcher?.Invoke();

        public static string GenerateExceptionReport(Exception ex, string productVersionString)
        {
            StringBuilder result = new StringBuilder();
            if (productVersionString != null)
                result.AppendLine(productVersionString);
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                // Sections go outermost first, and each exception after the first gets an
                // inner-exception separator before its type header.
                if (e != ex)
                    result.AppendLine("------------------ Inner exception ------------------ ");
                result.AppendLine("------------------ " + e.GetType().FullName + " ------------------");
                result.AppendLine(DumpExceptionDetails(e));

                if ((e as System.Reflection.ReflectionTypeLoadException)?.LoaderExceptions is Exception[] loaderExceptions)
                {
                    foreach (var loaderException in loaderExceptions)
                    {
                        if (loaderException == null)
                            continue;
                        result.AppendLine("------------------ Loader exception ------------------");
                        result.AppendLine(DumpExceptionDetails(loaderException));
                    }
                }
            }
            return result.ToString();
        }

        static string DumpExceptionDetails(Exception ex)
        {
            try
            {
                // Builds a compact trace of Type.Method:IL-offset entries; if anything here
                // throws, such as a frame lacking a declaring type, only ToString is returned.
                var trace = string.Join(", ", new System.Diagnostics.StackTrace(ex).GetFrames().Select(f => $"{f.GetMethod().DeclaringType.FullName}.{f.GetMethod().Name}:{f.GetILOffset()}").ToArray());
                return ex.ToString() + "\r\n   trace=[" + trace + "]";
            }
            catch
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// Null means HasDetails is false and Details returns null.
        /// </summary>
        Func<string> _DetailsFetcher;
    }
}
