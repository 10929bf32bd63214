using System;
using System.Collections.Generic;

public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// A GDB variable object ("-var-create"): its GDB name, the expression it shows, the thread and
    /// frame it was created in and what GDB reported about it. A root object is deleted in GDB
    /// (-var-delete, which also deletes its children) by the next DeleteTrackedVariables after it
    /// is disposed or collected.
    /// </summary>
    public class VariableObject : IDisposable
    {
        public readonly GdbSession2 Session;
        public readonly string Name;
        public readonly string Expression;
        public readonly ResponseSession.DebugThread Target;
        public readonly int FrameLevel;
        public readonly VariableState Info = new VariableState();
        public Dictionary<int, VariableObject> Slices;
        readonly PendingDeletion deletion;

        public VariableObject(GdbSession2 session, string name, string expression, bool isRoot, ResponseSession.DebugThread thread, int frame, MiOutput.MiTuple info)
        {
            Session = session;
            Name = name;
            Expression = expression;
            Target = thread;
            FrameLevel = frame;
            Info.Result = new VariableResult(info);
            if (isRoot)
            {
                deletion = new PendingDeletion { Name = name };
                lock (session.trackedVariables)
                    session.trackedVariables.Add(deletion);
            }
        }

        /// <summary>
        /// The pseudo-children GDB makes for C++ access sections ("public", "private",
        /// "protected") have no path expression of their own.
        /// </summary>
        public bool IsSynthetic
        {
            get { return deletion == null && (Expression == "public" || Expression == "private" || Expression == "protected"); }
        }

        public void Dispose()
        {
            if (deletion != null)
                deletion.wasInScope = true;
            GC.SuppressFinalize(this);
        }

        ~VariableObject()
        {
            if (deletion != null)
                deletion.wasInScope = true;
        }

        public override string ToString()
        {
            return Expression + " (" + Name + ")";
        }
    }

    /// <summary>
    /// What GDB last reported for a variable object; a null value or type is read again on demand.
    /// </summary>
    public class VariableState
    {
        public string Value;
        public string Type;
        public VariableResult Result;
    }

    /// <summary>
    /// A root variable object that GDB still holds; marked once its object is no longer used.
    /// </summary>
    class PendingDeletion
    {
        public string Name;
        public volatile bool wasInScope;
    }
}
