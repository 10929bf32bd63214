/*
 * Flag notifications told apart by subclass; Cleared derives from FlagChanged with false, so a
 * test for FlagChanged also matches it.
 */
using System;
public class FlagEventArgs : System.EventArgs
{
    public FlagEventArgs()
    {
    }

    public class FlagChanged : FlagEventArgs
    {
        public bool Flag;
        public FlagChanged(bool flag)
        {
            this.Flag = flag;
        }
    }

    public class Cleared : FlagEventArgs.FlagChanged
    {
        public Cleared() : base(false)
        {
        }
    }

    public class Empty2 : FlagEventArgs
    {
        public Empty2()
        {
        }
    }
}
