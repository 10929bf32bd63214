/*
 * Defines an exception for sudo failures and a command whose entries come from converting items of
 * a new OutputSource into OutputLine values.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VisualGDBExtensibility;
using VisualGDBExpressions;
using Microsoft.Win32;
using ZalmeZa.Distributions;
using ZalmeZa.Commands;
using Microsoft.Win32.SafeHandles;
using VisualGDB.QuickStart;
using BSPEngine;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using System.Web;
using WindowsFormsHelpers;
using VisualGDB;

public class SudoException : System.Exception
{
    /// <summary>
    /// The message always starts with a fixed prefix, so a reason of "no tty" becomes "Running sudo
    /// failed: no tty".
    /// </summary>
    public SudoException(string reason) : base("Running sudo failed: " + reason)
    {
    }
}
public class SudoCommand : CommandBase
{
    public IEnumerable<OutputLine> GetEntries()
    {
        // As an iterator, this builds a new OutputSource only when enumeration starts, and again
        // on each separate enumeration.
        foreach (OutputSource.OutputItem item in new OutputSource().c)
            yield return new OutputLine(item.llh, item.l);
    }

    public SudoCommand()
    {
    }
}
