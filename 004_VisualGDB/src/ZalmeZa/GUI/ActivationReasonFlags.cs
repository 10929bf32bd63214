/*
 * Combinable activation reasons; each value is its own bit, so DirectUserRequest |
 * DelayedByDefault is 9.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ZalmeZa.GUI
{
    [Flags]
    public enum ActivationReasonFlags
    {
        None = 0,
        DirectUserRequest = 1,
        RequiresControlInstance = 2,
        ImplicitByDefault = 4,
        DelayedByDefault = 8,
    }

}
