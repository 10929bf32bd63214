/*
 * Holds a run context fixed at construction; the nested subclass also fixes a breakpoint binding
 * and a project node beside it, so one holder type works with or without a mapping.
 */
using System.Windows;
using Microsoft.Win32;
public class ContextHolder
{
    private readonly IRunBase context;
    public IRunBase Context
    {
        get
        {
            return this.context;
        }
    }
    public ContextHolder(IRunBase context)
    {
        this.context = context;
    }
    public class MappedContext : ContextHolder
    {
        private readonly IBreakpointBinding source;
        private readonly IProjectNode mapping;
        public IBreakpointBinding Source
        {
            get
            {
                return this.source;
            }
        }
        public IProjectNode Mapping
        {
            get
            {
                return this.mapping;
            }
        }
        /// <summary>
        /// The base constructor stores the context first; none of the three values can change
        /// afterwards.
        /// </summary>
        public MappedContext(IBreakpointBinding source, IProjectNode mapping, IRunBase context) : base(context)
        {
            this.source = source;
            this.mapping = mapping;
        }
    }
}
