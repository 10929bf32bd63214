/*
 * Passes an array of tracepoint groups through an event together with a context and options value,
 * all set once at construction and exposed read-only.
 */
using System;
using System.Linq;
using System.Windows;

public class ResultsEventArgs : EventArgs
{
    readonly TracepointGroup[] items;
    readonly ac context;
    readonly wd1 options;

    /// <summary>
    /// Stores the given references without null checks.
    /// </summary>
    public ResultsEventArgs(TracepointGroup[] items, ac context, wd1 options)
    {
        this.items = items;
        this.context = context;
        this.options = options;
    }

    public TracepointGroup[] Items
    {
        get { return items; }
    }

    public TracepointGroup First
    {
        get
        {
            // A null array and an empty array both yield null here.
            var groups = Items;
            if (groups == null)
                return null;
            return groups.FirstOrDefault();
        }
    }

    public ac Context
    {
        get { return context; }
    }

    public wd1 Options
    {
        get { return options; }
    }
}
