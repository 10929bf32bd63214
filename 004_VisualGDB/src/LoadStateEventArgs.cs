/*
 * Load-state notifications where the subclass type alone marks started, stopped, failed, cancelled
 * or completed, and only the loaded case carries data, the breakpoint bindings. The base
 * constructor is public, so a plain base instance can also be raised.
 */
using VisualGDBExtensibility;
using System;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows;
using Forms=System.Windows.Forms;
public class LoadStateEventArgs : System.EventArgs
{
    public LoadStateEventArgs()
    {
    }

    public class Started : LoadStateEventArgs
    {
        public Started()
        {
        }
    }

    public class Stopped2 : LoadStateEventArgs
    {
        public Stopped2()
        {
        }
    }

    public class Failed2 : LoadStateEventArgs
    {
        public Failed2()
        {
        }
    }

    /// <summary>
    /// Distinct from SessionEventArgs.Cancelled; type tests must name the outer class.
    /// </summary>
    public class Cancelled : LoadStateEventArgs
    {
        public Cancelled()
        {
        }
    }

    public class Completed2 : LoadStateEventArgs
    {
        public Completed2()
        {
        }
    }

    public class Loaded : LoadStateEventArgs
    {
        public readonly IBreakpointBinding[] Items;
        public Loaded(IBreakpointBinding[] items)
        {
            Items = items;
        }

    }
}
