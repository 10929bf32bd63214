/*
 * Per-trace viewing settings stored as plain public arrays and structs. These cover data viewer
 * node and type choices, favorite data items, tracepoint name overrides and a tree of virtual
 * tracepoint folders. TracingPreferences adds sticky items, groups and views, favorite tracepoints
 * and a data view state. The only logic is a remap that rewrites tracepoint locations in the
 * folder tree after tracepoints move.
 */
using ZalmeZa.FileFormats.TraceFiles;
using System.Collections.Generic;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public class TraceViewingPreferences
    {
        public DataViewerNodeRecord[] ViewerNodes;
        public DataViewerTypeRecord[] ViewerTypes;
        public FavoriteDataItem[] FavoriteDataItems;
        public TracepointCustomizationRecord[] Tracepoints;
        public VirtualTracepointFolder[] VirtualFolders;

        public struct FavoriteDataItem
        {
            public string QualifiedID;
        }

        public struct TracepointCustomizationRecord
        {
            public PersistentTracepointLocation Location;
            public string NameOverride;
        }

        public struct DataViewerNodeRecord
        {
            public string QualifiedID;
            /// <summary>
            /// Nullable, so a record can leave the expansion state unset.
            /// </summary>
            public bool? IsExpanded;
            public string ViewID;
            public bool IsFavorite;
        }

        public struct DataViewerTypeRecord
        {
            public string Name;
            public string ViewID;
        }

        /// <summary>
        /// Folders nest through Subfolders; Tracepoints lists the locations filed directly in this
        /// folder.
        /// </summary>
        public struct VirtualTracepointFolder
        {
            public string Name;
            public PersistentTracepointLocation[] Tracepoints;
            public VirtualTracepointFolder[] Subfolders;
            public bool IsCollapsed;

            /// <summary>
            /// Replaces each location found as a key in dict with its mapped value, then recurses
            /// into subfolders. A mapping to an invalid location drops the entry: [A,B,C] with
            /// B→invalid and C→D becomes [A,D]. Subfolders are structs, so they are updated through
            /// the array index; a foreach would act on copies and lose the changes.
            /// </summary>
            public void ApplyTracepointMoveRecords(Dictionary<PersistentTracepointLocation, PersistentTracepointLocation> dict)
            {
                if (Tracepoints != null)
                {
                    bool needCompaction = false;

                    for (int i = 0; i < Tracepoints.Length; i++)
                    {
                        PersistentTracepointLocation moveTarget;
                        if (dict.TryGetValue(Tracepoints[i], out moveTarget))
                        {
                            Tracepoints[i] = moveTarget;
                            if (!moveTarget.IsValid)
                                needCompaction = true;
                        }
                    }

                    // The array is rebuilt only when some mapped value was invalid; otherwise the
                    // edited array is kept.
                    if (needCompaction)
                        Tracepoints = Tracepoints.ArrayWhere(t => t.IsValid);
                }
                if (Subfolders != null)
                    for (int i = 0; i < Subfolders.Length; i++)
                        Subfolders[i].ApplyTracepointMoveRecords(dict);
            }
        }
    }

    /// <summary>
    /// Extends the viewing preferences with sticky items, favorite tracepoints and the data view
    /// state.
    /// </summary>
    public class TracingPreferences : TraceViewingPreferences
    {
        public StickyItemRecord[] StickyItems;
        public StickyItemGroup[] StickyGroups;
        public StickyViewRecord[] StickyViews;
        public FavoriteTracepoint[] FavoriteTracepoints;
        public VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles.TraceDataViewState DataViewState;

        public struct StickyItemRecord
        {
            public string ID;
            public VariableTraceMode Mode;
        }

        public struct FavoriteTracepoint
        {
            public PersistentTracepointLocation Location;
        }

        public struct StickyItemGroup
        {
            public string ID;
            public StickyItemRecord[] Items;
        }

        public struct StickyViewRecord
        {
            public string ID;
            public string Value;
        }
    }
}
