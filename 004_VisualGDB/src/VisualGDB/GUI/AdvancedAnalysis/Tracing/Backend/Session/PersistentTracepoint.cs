/*
 * Records a tracepoint as stored across sessions: its location, its enabled state and its trace
 * settings. Instances are changed by copying, so edits never alter the original value. Collections
 * pair each tracepoint with cached display details, and an exported set adds a name, a folder tree
 * and per-tracepoint customization.
 */
using ZalmeZa.FileFormats.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public struct PersistentTracepoint
    {
        public PersistentTracepointLocation Location;
        public TracepointState State;
        public TraceSettings[] Configuration;

        public PersistentTracepoint(PersistentTracepointLocation location, TracepointState state, TraceSettings[] configuration)
        {
            Location = location;
            State = state;
            Configuration = configuration;
        }

        /// <summary>
        /// Location is ignored, so the same settings at two places compare as equivalent.
        /// </summary>
        public static bool AreSettingsEquivalent(PersistentTracepoint left, PersistentTracepoint right)
        {
            // Differing states end the comparison before the settings arrays are compared.
            if (left.State != right.State)
                return false;

            return TraceSettings.AreEqual(left.Configuration, right.Configuration);
        }

        public override string ToString()
        {
            // Prints the location, then the state, separated by a colon.
            return string.Format("{0}: {1}", Location, State);
        }

        public PersistentTracepoint WithState(TracepointState state)
        {
            // The struct is copied, so the original value is left unchanged.
            PersistentTracepoint s = this;
            s.State = state;
            return s;
        }

        public PersistentTracepoint WithNewLocation(PersistentTracepointLocation loc)
        {
            // Works the same way as WithState: a copy is returned with only Location replaced.
            PersistentTracepoint s = this;
            s.Location = loc;
            return s;
        }
    }

    public class PersistentTracepointCollection
    {
        public TracepointRecord[] Tracepoints;

        public class TracepointRecord
        {
            /// <summary>
            /// The tracepoint is stored next to a CachedTracepointInfo holding its name, icon and
            /// source position.
            /// </summary>
            public PersistentTracepoint Tracepoint;
            public CachedTracepointInfo Cache;
        }
    }

    public class ExportedTracepointSet : PersistentTracepointCollection
    {
        public string Name;
        public TraceViewingPreferences.VirtualTracepointFolder RootFolder;
        public TraceViewingPreferences.TracepointCustomizationRecord[] Customization;
    }

    public struct CachedTracepointInfo
    {
        public string UserFriendlyName;
        public int Icon;
        public string FileName;
        public int Line;

        /// <summary>
        /// The file path and line are copied out of the SourceLine, so the cache keeps them as
        /// plain fields.
        /// </summary>
        public CachedTracepointInfo(string userFriendlyName, int icon, SourceLine location)
        {
            UserFriendlyName = userFriendlyName;
            Icon = icon;
            FileName = location.FilePath;
            Line = location.LineNumber;
        }
    }
}
