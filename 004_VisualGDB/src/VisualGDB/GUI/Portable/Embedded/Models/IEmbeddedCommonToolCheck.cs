/*
 * Declares flags for common tools and a check that reports a missing tool with a message and the
 * actions offered.
 */
using System;
using BSPEngine;
using VisualGDBExtensibility;
using System.IO.Ports;
using VisualGDB.GUI.Portable;
using VisualGDB.WPF.Wizards.Controls;

namespace VisualGDB.GUI.Portable.Embedded.Models
{
    /// <summary>
    /// None is 0, Git is 2 and CMake is 4, so Git | CMake gives 6.
    /// </summary>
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
