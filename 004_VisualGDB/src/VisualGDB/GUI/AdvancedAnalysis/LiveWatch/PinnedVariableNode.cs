/*
 * Shows one variable at a fixed address in the live watch tree. UpdateState reads the variable's
 * bytes through the engine's memory and formats them. GetChildren wraps the variable's members as
 * new nodes of the same class, so deeper levels are built only when a row asks for them.
 */
using System;
using System.Linq;
using VisualGDBExtensibility.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchNodes;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// The live watch node of a variable at a fixed address: its bytes read through the engine's
    /// memory, shown as a number when they are 1, 2, 4 or 8, else as hex bytes; its members (or
    /// elements) as child nodes.
    /// </summary>
    public class PinnedVariableNode : IScalarLiveWatchNode
    {
        readonly ILiveWatchEngine _Engine;
        readonly IPinnedVariable _Variable;

        public PinnedVariableNode(ILiveWatchEngine engine, IPinnedVariable variable)
        {
            _Engine = engine;
            _Variable = variable;
        }

        public PinnedVariableNode(IPinnedVariable variable, ILiveWatchEngine engine, LiveWatchNodeOverrides overrides)
            : this(engine, variable)
        {
        }

        /// <summary>
        /// For example, a variable named counter at address 0x20000010 gets the ID
        /// "var:counter@20000010".
        /// </summary>
        public string UniqueID => "var:" + _Variable.UserFriendlyName + "@" + _Variable.Address.ToString("x");
        public string Name => _Variable.UserFriendlyName;
        public string RawType => _Variable.ToString();
        public LiveWatchNodeIcon Icon => LiveWatchNodeIcon.None;
        public LiveVariableValue RawValue { get; private set; }

        public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason)
        {
            // Children are looked up at this variable's own address, so each member is placed
            // relative to it.
            var children = _Variable.LookupChildren(_Variable.Address);
            // A variable with no members returns null instead of an empty array; the adapter
            // treats both as no child rows.
            if (children == null || children.Length == 0)
                return null;
            return children.Select(c => (ILiveWatchNode)new PinnedVariableNode(_Engine, c)).ToArray();
        }

        public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context)
        {
            // The read value is kept in RawValue so callers can reach the raw bytes after the
            // update, not just the formatted text.
            RawValue = _Engine.Memory.ReadMemory(_Variable.Address, _Variable.Size);
            var data = RawValue.Value;
            if (data == null)
                return new LiveWatchNodeState { Value = "<unreadable>" };
            // For these widths the bytes become one integer through ToUlong, printed in decimal.
            if (data.Length == 1 || data.Length == 2 || data.Length == 4 || data.Length == 8)
                return new LiveWatchNodeState { Value = RawValue.ToUlong().ToString() };
            // Any other width prints as spaced hex, for example three bytes 01 02 03 become "01 02
            // 03".
            return new LiveWatchNodeState { Value = BitConverter.ToString(data).Replace('-', ' ') };
        }

        public void Dispose()
        {
        }
    }
}
