/*
 * Presents a stored string setting as a list of values separated by spaces. The setting is read
 * and written through the owner's storage under a.k and this item's key.
 */
using System;
using MeldeTia.Tools;

internal partial class SpaceSeparatedSettings : gg5<kp3, kp3.a>, s51, System.IDisposable, ka1, st2
{
    private partial class SpaceSeparatedSetting : c55, SpaceSeparatedSettings.b, g94.p
    {
        public SpaceSeparatedSetting(SpaceSeparatedSettings owner, string key) : base(owner)
        {
            this.a = owner;
            this.e = key;
        }
        xo3 Storage => a.f.c.o2;
        
        protected override string[] Values
        {
            get
            {
                // Splits the stored text once and caches the result. Runs of spaces yield no empty
                // entries, so "a  b" gives ["a", "b"].
                if (d == null)
                    d = Storage.p1.c(a.k, e).SplitRemovingEmpty(' ');
                return d;
            }
            set
            {
                // Null is written as an empty string. Clearing the cache makes the next read
                // reload the stored text.
                string joined = string.Join(" ", value ?? new string[0]);
                Storage.p1.b(a.k, e, xo3.x1.c, joined);
                d = null;
            }
        }

        public override string[] DefaultValues => new string[0];
    }
}
