using System.Collections.Generic;
using VisualGDBExtensibility;

public partial class GdbSession2 : GdbSession
{
    public partial class BreakpointManager
    {
        /// <summary>
        /// Set once the user was told that breakpoints fall back to file names without paths.
        /// </summary>
        bool warnedShortNames;

        /// <summary>
        /// A breakpoint that the session set in GDB.
        /// </summary>
        public interface Breakpoint2
        {
            int Number { get; }
            bool IsEnabled { get; set; }
            bool HasLocations { get; }
            AddressRange[] FilteredLocations { get; }
            BreakpointRequest Request2 { get; }
            object Tag { get; set; }
            /// <summary>
            /// How many times the program stopped at it; setting it changes the count the pass
            /// count settings compare with.
            /// </summary>
            int HitCount { get; set; }
            /// <summary>
            /// Sets the condition (null for none); with whenChanged, the program stops when the
            /// expression's value changes from the one it has now.
            /// </summary>
            bool SetCondition(string condition, bool whenChanged);
        }

        /// <summary>
        /// One address a breakpoint is bound to.
        /// </summary>
        public interface AddressRange
        {
            ulong Address { get; }
            RawSourceLocation SourceLocation { get; }
        }

        /// <summary>
        /// The state a bound location keeps for the views that show it.
        /// </summary>
        public interface IBreakpointLocationState
        {
            object UserData { get; set; }
            bool Enabled { get; set; }
        }

        /// <summary>
        /// Narrows the locations at which a breakpoint counts as set.
        /// </summary>
        public interface LocationFilter
        {
            void ApplyFilter(ref AddressRange[] ranges);
        }

        public delegate void BreakpointsChangedHandler(List<Breakpoint2> breakpoints, CompletionHandle handle, bool fromStop);

        public enum BreakpointKind
        {
            FileLine,
            Location,
            Address,
            ReadWatch,
            WriteWatch,
            AccessWatch,
            Catchpoint,
        }

        public enum SkipCountMode
        {
            Always,
            Equal,
            GreaterOrEqual,
            MultipleOf,
        }

        /// <summary>
        /// Normal breakpoints stop the target; a silent one only counts its hits and lets the
        /// target run on.
        /// </summary>
        public enum BreakpointStatus
        {
            Normal,
            Silent,
        }

        public enum BreakpointChangeKind
        {
            Enabled,
            Disabled,
            Deleted,
        }

        /// <summary>
        /// What one stop hands on to the threads that finish its breakpoint work.
        /// </summary>
        class UpdateContext
        {
            public BreakpointManager manager;
            public ResponseSession target;
            public BreakpointUpdate[] updates;
            public bool forced;
        }

        /// <summary>
        /// A stop after a shared-library event: breakpoint locations are read again and symbols of
        /// the new libraries loaded before the stop is reported.
        /// </summary>
        class PendingUpdate
        {
            public UpdateContext context;
            public CompletionHandle completion;

            public void Apply()
            {
                context.manager.OnSharedLibrariesLoaded(completion, context.updates);
            }
        }

        /// <summary>
        /// Library records that arrived before another kind of stop are applied the same way.
        /// </summary>
        class DeferredUpdate : PendingUpdate
        {
        }

        class BreakpointUpdateContext
        {
            public UpdateContext context;
            public Breakpoint3 breakpoint;
        }

        /// <summary>
        /// A hit of a breakpoint with a condition or a skip count: both are applied again for the
        /// next hit; a hit whose condition no longer holds lets the target run on.
        /// </summary>
        class NestedUpdateContext
        {
            public BreakpointUpdateContext updateContext;
            public CompletionHandle completion;

            public void Run()
            {
                using (completion)
                    updateContext.breakpoint.ApplyToTarget(completion, updateContext.context.forced);
            }
        }

        /// <summary>
        /// A hit of a silent breakpoint: the hit is counted and the target resumed.
        /// </summary>
        class ManualStopUpdate
        {
            public BreakpointUpdateContext updateContext;
            public CompletionHandle completion;

            public void Run()
            {
                using (completion)
                    completion.Continue();
            }
        }

        class SharedLibraryCollector
        {
            public List<Breakpoint2> collected;

            public void OnBreakpointsUpdated(List<Breakpoint2> breakpoints, CompletionHandle handle, bool fromStop)
            {
                collected.AddRange(breakpoints);
            }
        }

        class DisableScope
        {
            public BreakpointManager manager;
            public string numbers;

            public void Reenable()
            {
                manager.Owner.ExecuteMi("-break-enable " + numbers);
            }
        }
    }
}
