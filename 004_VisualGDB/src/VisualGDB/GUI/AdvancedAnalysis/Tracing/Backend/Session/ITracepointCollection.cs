/*
 * Tracepoint collection that can also rename tracepoints: it lists all groups, exposes the root
 * folder and customization records, sets name overrides, and raises TracepointsChanged.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.FileFormats.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITracepointCollection : ITracepointRenamer
    {
        TracepointGroup[] AllTracepoints { get; }
        event EventHandler TracepointsChanged;
        TracepointFolder RootTracepointFolder { get; }
        IEnumerable<TraceViewingPreferences.TracepointCustomizationRecord> AllCustomizationRecords { get; }
        void SetTracepointNameOverride(TracepointGroup tracepoint, string value);
    }
}
