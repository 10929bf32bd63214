/*
 * Lets a remote test driver read a WPF automation peer's name, class and clickable point. It can
 * also search the peer tree, dump it as text and call pattern methods named by string. Wrap is the
 * single place that chooses the wrapper type. Tree-item peers become TreeWrapper, so search
 * results and child lists can later be expanded or searched as tree items. All work runs inside
 * AppHost.Invoke, including the reflection calls in InvokePatternMethod.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using VisualGDB.AutoTests;
using System.Collections.Generic;
using EnvDTE;
using System.Linq;
using System.IO;
using MeldeTia.Tools;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;

namespace VisualGDB
{
    /// <summary>
    /// Exposes a WPF automation peer to a remote test driver. Every member marshals its work
    /// through AppHost.Invoke, so peer calls run in that context rather than on the
    /// caller's thread.
    /// </summary>
    public class AutomationPeerWrapper : RemoteObjectWithLease, IAutomationPeerWrapper
    {
        /// <summary>
        /// Protected so TreeWrapper can walk the peer directly; it is set only by the constructor.
        /// </summary>
        protected AutomationPeer _Peer;

        public AutomationPeerWrapper(AutomationPeer peer)
        {
            _Peer = peer;
        }

        public string Name => AppHost.Invoke
            (
                () => _Peer.GetName()
            );

        public string ClassName => AppHost.Invoke
        (
            () => _Peer.GetClassName()
        );

        public Point ClickablePoint => AppHost.Invoke
        (
            () => _Peer.GetClickablePoint()
        );

        /// <summary>
        /// Null in gives null out, so a root match with returnParent set, whose Parent is null,
        /// yields null.
        /// </summary>
        public static AutomationPeerWrapper Wrap(AutomationPeer peer)
        {
            if (peer == null)
                return null;
            if (peer.GetAutomationControlType() == AutomationControlType.TreeItem)
                return new TreeWrapper(peer);
            return new AutomationPeerWrapper(peer);
        }

        /// <summary>
        /// Keeps each queued peer with the peer it came from, so a search can return the match's
        /// parent instead of the match.
        /// </summary>
        struct QueuedPeer
        {
            public readonly AutomationPeer Peer;
            public readonly AutomationPeer Parent;

            public QueuedPeer(AutomationPeer peer, AutomationPeer parent)
            {
                Peer = peer;
                Parent = parent;
            }
        }


        /// <summary>
        /// Breadth-first search in which maxLevel counts levels including this peer. maxLevel 1
        /// tests only _Peer, and 0 returns null at once. The shallowest match wins, and within a
        /// level the first in child order wins.
        /// </summary>
        public IAutomationPeerWrapper FindChildRecursively(AutomationPeerSearchRequest rq, int maxLevel = int.MaxValue, bool returnParent = false)
        {
            return AppHost.Invoke(() =>
            {
                var queue = new List<QueuedPeer> { new QueuedPeer(_Peer, null) };

                for (int i = 0; i < maxLevel && queue.Count > 0; i++)
                {
                    var nextLevel = new List<QueuedPeer>();
                    // Each peer on this level is tested before any deeper peer, and only peers
                    // that do not match add their non-null children to the next level.
                    foreach (var q in queue)
                        if (rq.IsMatch(q.Peer))
                            return Wrap(returnParent ? q.Parent : q.Peer);
                        else
                            foreach (var p in q.Peer.GetChildren().EnsureNotNull())
                                if (p != null)
                                    nextLevel.Add(new QueuedPeer(p, q.Peer));
                    // The search stops when a level adds no children or maxLevel levels have been
                    // checked.
                    queue = nextLevel;
                }
                return null;
            });
        }

        /// <summary>
        /// Looks one level down only; matches go through Wrap, so tree items come back as
        /// TreeWrapper, which ExpandAll depends on.
        /// </summary>
        public IAutomationPeerWrapper[] GetMatchingDirectChildren(AutomationPeerSearchRequest rq)
        {
            return AppHost.Invoke(() =>
            {
                var result = new List<AutomationPeerWrapper>();
                foreach (var p in _Peer.GetChildren().EnsureNotNull())
                    if (rq.IsMatch(p))
                        result.Add(Wrap(p));
                return result.ToArray();
            });
        }

        public string DumpPeerTree()
        {
            return AppHost.Invoke(() =>
            {
                var sw = new StringWriter();
                DumpPeerTree(sw, _Peer, "");
                return sw.ToString();
            });
        }

        /// <summary>
        /// Writes one line per peer, with one extra dot of indent per level. An exception while
        /// reading a name, or while listing children, is written into the text instead of ending
        /// the dump, so the part gathered so far is still returned.
        /// </summary>
        static void DumpPeerTree(StringWriter sw, AutomationPeer peer, string indent)
        {
            string name;
            try
            {
                name = peer?.GetName() + ": " + peer?.GetClassName();
            }
            catch (Exception e)
            {
                name = $">>>{e}";
            }

            sw.WriteLine(indent + name);
            try
            {
                foreach (var p in peer.GetChildren().EnsureNotNull())
                    DumpPeerTree(sw, p, indent + ".");
            }
            catch (Exception ee)
            {
                sw.WriteLine(indent + $"***{ee}");
            }
        }

        /// <summary>
        /// ifaceIndex is cast to PatternInterface to get the provider, and the interface and method
        /// are then looked up by name through reflection. args is split on commas, so a string
        /// argument cannot itself contain a comma. Extra arguments beyond the method's parameters
        /// are ignored.
        /// </summary>
        public void InvokePatternMethod(int ifaceIndex, string ifaceName, string methodName, string args)
        {
            AppHost.Invoke(() =>
            {
                var o = _Peer.GetPattern((PatternInterface)ifaceIndex) ?? throw new Exception($"Missing {(PatternInterface)ifaceIndex} provider");
                var iface = (o.GetType().GetInterface(ifaceName) ?? throw new Exception("Missing " + ifaceName + " interface"));
                var m = iface.GetMethod(methodName) ?? throw new Exception("Missing " + methodName + " method");
                var parms = m.GetParameters();
                // Null args counts as zero arguments, which only suits a parameterless method.
                var strParms = args?.Split(',') ?? new string[0];
                if (strParms.Length < parms.Length)
                    throw new Exception($"Expected {parms.Length} arguments, got {strParms.Length}");
                var mParms = new object[parms.Length];
                // Conversion is tried in order: enum member name, raw string, integer, then
                // double. For a (double, double) method and args "10,2.5", "10" parses as int and
                // becomes 10.0, while "2.5" fails the int parse and parses as double.
                for (int i = 0; i < parms.Length; i++)
                    if (parms[i].ParameterType.IsEnum)
                        mParms[i] = Enum.Parse(parms[i].ParameterType, strParms[i]);
                    else if (parms[i].ParameterType == typeof(string))
                        mParms[i] = strParms[i];
                    else if (int.TryParse(strParms[i], out var iint))
                        mParms[i] = Convert.ChangeType(iint, parms[i].ParameterType);
                    else if (double.TryParse(strParms[i], out var ddouble))
                        mParms[i] = Convert.ChangeType(ddouble, parms[i].ParameterType);
                    else
                        throw new Exception($"Don't know how to convert {strParms[i]} to {parms[i].ParameterType}");
                // Any return value of the invoked method is discarded.
                m.Invoke(o, mParms);
            });
        }

        /// <summary>
        /// The null-conditional stops the whole chain, so a peer with no child list gives null
        /// rather than an empty array; null children are dropped.
        /// </summary>
        public IAutomationPeerWrapper[] DirectChildren => AppHost.Invoke(() => _Peer.GetChildren()?.Select(Wrap).WhereNotNullArray());

        /// <summary>
        /// Null when the peer has no parent.
        /// </summary>
        public IAutomationPeerWrapper Parent => AppHost.Invoke(() => Wrap(_Peer.GetParent()));


        public class TreeWrapper : AutomationPeerWrapper, ITreeItemAutomationPeerWrapper
        {
            public TreeWrapper(AutomationPeer peer) : base(peer)
            {
            }

            /// <summary>
            /// Expands this item only when its ExpandCollapseState reads "Collapsed", going through
            /// reflection on IExpandCollapseProvider. It then recurses into tree-item children and
            /// returns true if any node in the subtree was expanded.
            /// </summary>
            public bool ExpandRecursively() => AppHost.Invoke
              (
                () =>
                {
                    var provider = _Peer.GetPattern(PatternInterface.ExpandCollapse);
                    var iface = provider.GetType().GetInterface("IExpandCollapseProvider");
                    bool expanded = false;
                    if (iface.GetProperty("ExpandCollapseState").GetValue(provider)?.ToString() == "Collapsed")
                    {
                        iface.GetMethod("Expand").Invoke(provider, new object[0]);
                        expanded = true;
                    }
                    // Children are read after the Expand call, so the walk visits items that
                    // expanding made available.
                    foreach (var p in _Peer.GetChildren().EnsureNotNull())
                        if (p.GetAutomationControlType() == AutomationControlType.TreeItem)
                            expanded |= new TreeWrapper(p).ExpandRecursively();
                    return expanded;
                }
              );

            /// <summary>
            /// Not wrapped in AppHost.Invoke itself; the calls it makes marshal on their own. Only
            /// direct tree-item children of parent are expanded, each through its whole subtree.
            /// </summary>
            public static bool ExpandAll(AutomationPeerWrapper parent)
            {
                bool result = false;
                foreach (var p in parent.GetMatchingDirectChildren(new AutomationPeerSearchRequest { Type = AutomationControlType.TreeItem }).OfType<TreeWrapper>())
                    result |= p.ExpandRecursively();
                return result;
            }

            /// <summary>
            /// Depth-first, with this item tested first; it descends only through TreeItem
            /// children, so items below peers of other types are not found.
            /// </summary>
            public ITreeItemAutomationPeerWrapper LocateItemRecursively(AutomationPeerSearchRequest rq) => AppHost.Invoke
              (
                () =>
                {
                    if (rq.IsMatch(_Peer))
                        return this;
                    foreach (var p in _Peer.GetChildren().EnsureNotNull())
                        if (p.GetAutomationControlType() == AutomationControlType.TreeItem)
                        {
                            var n = new TreeWrapper(p).LocateItemRecursively(rq);
                            if (n != null)
                                return n;
                        }
                    return null;
                }
              );
        }
    }

}
