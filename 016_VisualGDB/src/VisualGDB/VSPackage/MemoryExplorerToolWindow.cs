/*
 * Defines a tool window that, when first needed, creates a memory explorer control using the
 * default editor theme provider and shows it under a fixed caption.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using VisualGDB.VSPackage;
using VisualGDB.Add_In.Tool_Windows.WPF;

namespace VisualGDB.VSPackage
{
    [Guid("5A083B6B-1D10-4EBB-BF56-E30FBC2593CF")]
    public class MemoryExplorerToolWindow : FrameworkControlToolWindow<MemoryExplorerToolControl>
    {
        public MemoryExplorerToolWindow()
            : base(() => new MemoryExplorerToolControl(EditorThemeProvider.Default), ToolWindowImage.Open, "Embedded Memory Explorer")
        {
        }
    }
}
