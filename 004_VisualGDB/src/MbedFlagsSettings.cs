/*
 * Edits one category of mbed build flags as a delta over the base flags that f.f returns for it.
 * The stored settings keep only the added and removed flags, and flags listed in f.h are hidden
 * from every view.
 */
using System;
using System.Linq;
using MeldeTia.Tools;

internal partial class MbedFlagsSettings : oe4, gg5<l63, l63.b>, s51, System.IDisposable, ka1
{
    private partial class MbedFlagsItem : c55
    {
        public MbedFlagsItem(MbedFlagsSettings owner, VisualGDB.ExternalProjectSubsystems.Embedded.mbed.MbedBuildSubsystemSettings settings, VisualGDB.ExternalProjectSubsystems.Embedded.mbed.MbedFlagsType flagsType) : base(owner)
        {
            this.c = settings;
            this.f = owner;
            this.d = flagsType;
        }
        protected override string[] Flags
        {
            get
            {
                // Effective flags are the base minus the removed flags, plus the added ones,
                // without f.h entries and with duplicates dropped by Except. For example, base
                // {-O2, -g}, removed {-g} and added {-Wall} give {-O2, -Wall}.
                string[] baseFlags = f.f(d) ?? new string[] { };
                var delta = c?.BuildFlags;
                string[] removed = delta?.RemovedFlags?.Get(d);
                if (removed == null)
                    removed = new string[] { };
                var remaining = baseFlags.Except(removed);
                string[] added = delta?.AddedFlags?.Get(d);
                if (added == null)
                    added = new string[] { };
                return remaining.Concat(added).Except(f.h).ToArray();
            }

            set
            {
                // Stores only the difference from the base, and f.h flags are never recorded as
                // removed. f.dgf.e.g runs after the change.
                string[] baseFlags = f.f(d) ?? new string[] { };
                var delta = c?.BuildFlags;
                if (delta == null)
                    delta = c.BuildFlags = new VisualGDB.ExternalProjectSubsystems.Embedded.mbed.MbedProfile.FlagsDelta();
                delta.AddedFlags.Set(d, value.Except(baseFlags).ToArray());
                delta.RemovedFlags.Set(d, baseFlags.Except(value).Except(f.h).ToArray());
                f.dgf.e.g();
            }
        }

        public override string[] BaseFlags => f.f(d).EnsureNotNull().Except(f.h).ToArray();
    }
}
