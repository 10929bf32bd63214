/*
 * Calls to Trace are dropped unless GIGATRACE is defined, and its body is empty.
 */
using System.Diagnostics;

public static class DiagnosticTrace
{
    [Conditional("GIGATRACE")]
    public static void Trace(string strFile, int nLine, params object[] arrArgs)
    {
    }
}
