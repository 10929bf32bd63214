/*
 * Starts the host by finding an engine assembly beside the executable and calling its public
 * static Run method with the command-line arguments. An unhandled-exception handler is hooked
 * first; it writes the exception chain to a temp file and offers to open it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;

namespace CppEngineHost
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Candidate names are tried in order; the first existing file wins, and if none exists
            // startup throws.
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VisualGDBCore.dll");
            if (!File.Exists(path))
                path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VisualKernelCore.dll");
            if (!File.Exists(path))
                path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Dravidor.LanguageDrivers.Cpp.dll");

            if (!File.Exists(path))
                throw new Exception("Could not find the CppEngine hosting assembly");

            // A missing type or method yields null and so a NullReferenceException; exceptions
            // from Run arrive wrapped, with the real cause as the inner exception.
            Assembly.LoadFile(path).GetType("CppEngineHost.CppEngineHost").GetMethod("Run", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exc = e.ExceptionObject as Exception;
            // Non-Exception objects and access violations produce no file or dialog.
            if (exc == null || exc is AccessViolationException)
                return;

            // The process id keeps concurrent hosts from overwriting each other's report.
            string fileName = String.Format("{0}\\CppEngineHostException{1}.txt", Path.GetTempPath(), Process.GetCurrentProcess().Id);
            using (StreamWriter writer = File.CreateText(fileName))
                DumpExceptionRecursively(writer, exc);

            if (MessageBox.Show("Unhandled exception in CppEngineHost: " + exc.Message + "\r\nPlease check " + fileName + " for details. Open it now?",
                            "CppEngineHost - unhandled exception", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                Process.Start(fileName);
        }

        /// <summary>
        /// Each level's message and stack trace is written, then a divider, recursing down the
        /// inner-exception chain.
        /// </summary>
        private static void DumpExceptionRecursively(StreamWriter fs, Exception ex)
        {
            fs.WriteLine(ex.Message);
            fs.WriteLine("----------------------");
            fs.Write(ex.StackTrace);
            if (ex.InnerException != null)
            {
                fs.Write("\r\n------------------------------\r\nInner exception:\r\n");
                DumpExceptionRecursively(fs, ex.InnerException);
            }
        }
    }

}
