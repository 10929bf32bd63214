/*
 * Holds a trace's saved data views and search indexes together with the table of indexed fields
 * they refer to by 1-based position. BuildCondensedView returns a copy that keeps only the table
 * entries some index uses and renumbers the references to match. TraceFileViewState adds title,
 * description, last viewed event, preferences and per-event descriptions keyed by event index.
 */
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
    public class TraceDataViewState
    {
        public TraceDataView[] DataViews;
        public TraceIndexCollection SearchIndexes;
        public IndexedTraceField[] IndexedFieldTable;

        public TraceDataViewState BuildCondensedView()
        {
            // A null or empty table gives null, not an empty state.
            if(IndexedFieldTable.IsNullOrEmpty())
                return null;
            List<IndexedTraceField> usedIndexes = new List<IndexedTraceField>();

            // Views and search indexes are deep-cloned, so renumbering below leaves this instance
            // untouched.
            var views = DataViews?.ArraySelect(v => v.DeepClone());
            var searchIndex = SearchIndexes?.DeepClone();

            var remappingTable = new Dictionary<int, int>(); //Maps the original index to the index after compressing

            foreach (TraceIndexCollection collection in views.AppendSlow(searchIndex))
            {
                if (collection?.TraceIndexes != null)
                {
                    foreach (var index in collection.TraceIndexes)
                    {
                        if (!index.Fields.IsNullOrEmpty())
                            for (int i = 0; i < index.Fields.Length; i++)
                            {
                                int newIndex;
                                // Each original index is mapped once, so all references to it get
                                // the same new position. Indexes of zero or less, or above the
                                // table length, map to -1. Example: with a table of 5, references
                                // 4, 2, 4, 9 become 1, 2, 1, -1, and the new table holds old
                                // entries 4 and 2.
                                if (!remappingTable.TryGetValue(index.Fields[i].Index, out newIndex))
                                {
                                    if (index.Fields[i].Index <= 0 || index.Fields[i].Index > IndexedFieldTable.Length)
                                        newIndex = -1;
                                    else
                                    {
                                        usedIndexes.Add(IndexedFieldTable[index.Fields[i].Index - 1]);
                                        // New positions stay 1-based, because the count is taken
                                        // after adding.
                                        newIndex = usedIndexes.Count;
                                    }
                                    remappingTable[index.Fields[i].Index] = newIndex;
                                }

                                index.Fields[i].Index = newIndex;
                            }
                    }
                }
            }

            return new TraceDataViewState()
            {
                DataViews = views?.OfType<TraceDataView>().ToArray(),
                SearchIndexes = searchIndex,
                IndexedFieldTable = usedIndexes.ToArray()
            };
        }
    }

    public class TraceFileViewState : TraceDataViewState
    {
        public string Title, Description;
        public int LastViewedEvent;
        public TraceViewingPreferences Preferences;

        /// <summary>
        /// Skipped by XML serialization; EventDescriptions carries the same data as an array.
        /// </summary>
        [XmlIgnore]
        public Dictionary<int, TraceEventDescription> EventDescriptionDictionary = new Dictionary<int, TraceEventDescription>();

        public TraceEventDescription[] EventDescriptions
        {
            get { return EventDescriptionDictionary.Values.ToArray(); }
            set
            {
                // Entries are keyed by EventIndex, so the dictionary holds one description per
                // index.
                EventDescriptionDictionary = value.EnsureNotNull().ToOverridingDictionary(e => e.EventIndex, e => e);
            }
        }
    }
}
