/*
 * Wraps WPF UI Automation peers for automated tests, and runs each peer access inside
 * PackageServices.CheckForAutoTestConnectionHang. Wrap is the single factory: peers whose control
 * type is Tree become TreeWrapper, and all other peers become the base wrapper.
 * FindChildRecursively searches breadth-first one depth at a time and can return the parent of the
 * match. Tree wrappers instead walk depth-first through Tree-typed children only, expanding
 * collapsed nodes through reflection on the expand/collapse provider. InvokePatternMethod calls
 * any pattern-interface method by name and converts its comma-separated text arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using MeldeTia.Tools;
using VisualGDB.AutoTests;

namespace VisualGDB
{
    public class AutomationPeerWrapper : WrapperBase, IAutomationPeerWrapper
    {       
        /// <summary>
        /// This field is protected so that TreeWrapper can read patterns and children of the same
        /// peer.
        /// </summary>
        protected AutomationPeer _Peer;

        public AutomationPeerWrapper(AutomationPeer peer)
        {
            _Peer = peer;
        }

        public string Name => PackageServices.CheckForAutoTestConnectionHang(() => _Peer.GetName());
        public string ClassName => PackageServices.CheckForAutoTestConnectionHang(() => _Peer.GetClassName());

        public Point ClickablePoint => PackageServices.CheckForAutoTestConnectionHang(() => _Peer.GetClickablePoint());

        /// <summary>
        /// Returns null for null. Tree peers become TreeWrapper, so callers can cast the result to
        /// ITreeItemAutomationPeerWrapper.
        /// </summary>
        public static AutomationPeerWrapper Wrap(AutomationPeer peer)
        {
            if (peer == null)
                return null;
            if (peer.GetAutomationControlType() == AutomationControlType.Tree)
                return new TreeWrapper(peer);
            return new AutomationPeerWrapper(peer);
        }

        /// <summary>
        /// Stores each peer with the peer it was reached from, so a search can return the parent of
        /// a match. The start peer has a null parent.
        /// </summary>
        private struct QueuedPeer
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
        /// maxLevel counts the depths tested, starting with this peer itself. With maxLevel 1 only
        /// this peer is tested, and with 2 its direct children are tested too. If returnParent is
        /// set and this peer itself matches, the result is Wrap(null), which is null.
        /// </summary>
        public IAutomationPeerWrapper FindChildRecursively(AutomationPeerSearchRequest rq, int maxLevel = int.MaxValue, bool returnParent = false)
        {
            return PackageServices.CheckForAutoTestConnectionHang(() =>
            {
                var queue = new List<QueuedPeer>
                {
                    new QueuedPeer(_Peer, null)
                };

                // Each pass tests one whole depth and gathers the next one. The loop ends at
                // maxLevel or when a depth has no children.
                for (int level = 0; level < maxLevel && queue.Count > 0; level++)
                {
                    var newQueue = new List<QueuedPeer>();
                    foreach (var item in queue)
                    {
                        // The first match in level order wins. Within a level, the order is that
                        // of GetChildren.
                        if (rq.IsMatch(item.Peer))
                            return Wrap(returnParent ? item.Parent : item.Peer);
                        else
                        {
                            // Null children are skipped, so they never reach rq.IsMatch.
                            foreach (var child in item.Peer.GetChildren().EnsureNotNull())
                                if (child != null)
                                    newQueue.Add(new QueuedPeer(child, item.Peer));
                        }
                    }

                    queue = newQueue;
                }

                return null;
            });
        }

        /// <summary>
        /// Only the immediate children are tested, never this peer or deeper descendants. Each
        /// match is wrapped through Wrap, so Tree children come back as TreeWrapper.
        /// </summary>
        public IAutomationPeerWrapper[] GetMatchingDirectChildren(AutomationPeerSearchRequest rq)
        {
            IAutomationPeerWrapper[] matches = PackageServices.CheckForAutoTestConnectionHang(() =>
            {
                var result = new List<AutomationPeerWrapper>();
                foreach (var child in _Peer.GetChildren().EnsureNotNull())
                    if (rq.IsMatch(child))
                        result.Add(Wrap(child));

                return result.ToArray();
            });

            return matches;
        }

        public string DumpPeerTree()
        {
            // The output has one line per peer, in "name: class" form, indented with one '.' per
            // depth.
            return PackageServices.CheckForAutoTestConnectionHang(() =>
            {
                StringWriter sw = new StringWriter();
                DumpPeerTree(sw, _Peer, "");
                return sw.ToString();
            });

        }

        /// <summary>
        /// Failures are written into the dump instead of thrown, so one faulty peer does not end
        /// the whole dump. A null peer prints ": " and then a "***" line from the failed
        /// GetChildren call.
        /// </summary>
        static void DumpPeerTree(StringWriter sw, AutomationPeer peer, string indent)
        {
            string name;
            try
            {
                name = peer?.GetName() + ": " + peer?.GetClassName();
            }
            catch (Exception ex)
            {
                // The ">>>" prefix marks a failed name lookup, while "***" marks a failed child
                // enumeration.
                name = $">>>{ex}";
            }

            sw.WriteLine(indent + name);

            try
            {
                foreach (var child in peer.GetChildren().EnsureNotNull())
                    DumpPeerTree(sw, child, indent + ".");
            }
            catch (Exception ex)
            {
                sw.WriteLine(indent + $"***{ex}");
            }
        }

        /// <summary>
        /// ifaceIndex is cast to PatternInterface to get the provider. The interface and method are
        /// then found by name on the provider's runtime type. Arguments are split on commas, so a
        /// string argument cannot contain a comma. Extra arguments are ignored, and a null args
        /// only suits a method with no parameters.
        /// </summary>
        public void InvokePatternMethod(int ifaceIndex, string ifaceName, string methodName, string args)
        {
            PackageServices.CheckForAutoTestConnectionHang(() =>
            {
                var obj = (_Peer.GetPattern((PatternInterface)ifaceIndex) ?? throw new Exception($"Missing {(PatternInterface)ifaceIndex} provider"));
                var iface = obj.GetType().GetInterface(ifaceName) ?? throw new Exception($"Missing {ifaceName} interface");
                var method = iface.GetMethod(methodName) ?? throw new Exception($"Missing {methodName} method");
                var methodParams = method.GetParameters();
                string[] strArgs = args?.Split(',') ?? new string[0];
                if (strArgs.Length < methodParams.Length)
                    throw new Exception($"Expected {methodParams.Length} arguments, got {strArgs.Length}");
                var actualArgs = new object[methodParams.Length];
                for(int i = 0; i < methodParams.Length; i++)
                {
                    // Conversion is tried in this order: enum by name, string as-is, then integer,
                    // then double, each changed to the parameter type. For example, "5" for a
                    // double parameter goes through int.TryParse and then becomes 5.0.
                    if (methodParams[i].ParameterType.IsEnum)
                        actualArgs[i] = Enum.Parse(methodParams[i].ParameterType, strArgs[i]);
                    else if (methodParams[i].ParameterType == typeof(string))
                        actualArgs[i] = strArgs[i];
                    else if (int.TryParse(strArgs[i], out var v))
                        actualArgs[i] = Convert.ChangeType(v, methodParams[i].ParameterType);
                    else if (double.TryParse(strArgs[i], out var d))
                        actualArgs[i] = Convert.ChangeType(d, methodParams[i].ParameterType);
                    else
                        throw new Exception($"Don't know how to convert {strArgs[i]} to {methodParams[i].ParameterType}");
                }

                // Any return value of the invoked method is discarded.
                method.Invoke(obj, actualArgs);
                return;
            });
        }

        /// <summary>
        /// If GetChildren returns null, the ?. operator makes the result null as well.
        /// </summary>
        public IAutomationPeerWrapper[] DirectChildren => PackageServices.CheckForAutoTestConnectionHang(() => _Peer.GetChildren()?.Select(Wrap).WhereNotNullArray());

        public IAutomationPeerWrapper Parent => PackageServices.CheckForAutoTestConnectionHang(() => Wrap(_Peer.GetParent()));

        public class TreeWrapper : AutomationPeerWrapper, ITreeItemAutomationPeerWrapper
        {
            public TreeWrapper(AutomationPeer peer) : base(peer)
            {
            }

            /// <summary>
            /// Expands this node only when its state text is "Collapsed", then recurses into
            /// Tree-typed children. It returns true if any node at any depth was expanded.
            /// </summary>
            public bool ExpandRecursively()
            {
                return PackageServices.CheckForAutoTestConnectionHang(() =>
                {
                    // The provider is reached through reflection on the interface named
                    // "IExpandCollapseProvider", and its state is compared as a string.
                    var pattern = _Peer.GetPattern(PatternInterface.ExpandCollapse);
                    var type = pattern.GetType().GetInterface("IExpandCollapseProvider");
                    bool anyExpanded = false;
                    if (type.GetProperty("ExpandCollapseState").GetValue(pattern)?.ToString() == "Collapsed")
                    {
                        type.GetMethod("Expand").Invoke(pattern, new object[0]);
                        anyExpanded = true;
                    }

                    // Children are read after Expand, so items shown by the expansion are visited
                    // too.
                    foreach (var child in _Peer.GetChildren().EnsureNotNull())
                    {
                        if (child.GetAutomationControlType() == AutomationControlType.Tree)
                            anyExpanded |= new TreeWrapper(child).ExpandRecursively();
                    }

                    return anyExpanded;
                });
            }

            /// <summary>
            /// Only the direct Tree children of parent are expanded. Wrap makes those children
            /// TreeWrapper, so OfType keeps all of them.
            /// </summary>
            public static bool ExpandAll(AutomationPeerWrapper parent)
            {
                bool anyExpanded = false;
                foreach (TreeWrapper tree in parent.GetMatchingDirectChildren(new AutomationPeerSearchRequest { Type = AutomationControlType.Tree }).OfType<TreeWrapper>())
                    anyExpanded |= tree.ExpandRecursively();
                return anyExpanded;
            }

            /// <summary>
            /// Searches depth-first in pre-order, testing this item before its children. It only
            /// descends through Tree-typed children and expands nothing, so items inside collapsed
            /// nodes may be missed.
            /// </summary>
            public ITreeItemAutomationPeerWrapper LocateItemRecursively(AutomationPeerSearchRequest rq)
            {
                return PackageServices.CheckForAutoTestConnectionHang<ITreeItemAutomationPeerWrapper>(() =>
                {
                    if (rq.IsMatch(_Peer))
                        return this;

                    foreach (var child in _Peer.GetChildren().EnsureNotNull())
                    {
                        if(child.GetAutomationControlType() == AutomationControlType.Tree)
                        {
                            var match = new TreeWrapper(child).LocateItemRecursively(rq);
                            if (match != null)
                                return match;
                        }
                    }

                    return null;
                });
            }
        }
    }
}
