/*
 * Common tools as flags, where Git | CMake gives 6, and a check that reports a missing tool with
 * actions.
 */
using System;

namespace VisualGDB.WPF.Wizards.Controls
{
    [Flags]
    public enum CommonTools
    {
        None = 0,
        Git = 2,
        CMake = 4,
    }

    public interface ICommonToolCheck
    {
        bool IsToolMissing();
        string Message { get; }
        CommonToolAction[] Actions { get; }
    }
}
