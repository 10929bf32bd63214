/*
 * Wraps WPF visual-tree objects for automated tests, using VisualTreeHelper for children and
 * parents and running most accesses inside PackageServices.CheckForAutoTestConnectionHang. Wrap
 * returns VsEditControl when the object is an editor text view, which exposes the buffer text and
 * the screen rectangle of a text offset. FindControlRecursively searches breadth-first by depth,
 * in the same way as the automation-peer search, and DumpControlTree prints the visual tree.
 * GetAutomationPeer links a control to the automation-peer wrappers.
 */
using EnvDTE;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using MeldeTia.Tools;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using VisualGDB.AutoTests;

namespace VisualGDB
{
    public class WPFControlWrapper : WrapperBase, IWPFControlWrapper
    {
        private DependencyObject _Control;

        public WPFControlWrapper(DependencyObject control)
        {
            _Control = control;
        }
        public int ChildrenCount => PackageServices.CheckForAutoTestConnectionHang(() => VisualTreeHelper.GetChildrenCount(_Control));
        /// <summary>
        /// This wraps the child directly instead of calling Wrap, so an editor view returned here
        /// is a plain WPFControlWrapper.
        /// </summary>
        public IWPFControlWrapper GetChild(int index)
        {
            return PackageServices.CheckForAutoTestConnectionHang(() =>
            {
                var child = VisualTreeHelper.GetChild(_Control, index);
                if (child == null)
                    return null;
                return new WPFControlWrapper(child);
            });
        }

        /// <summary>
        /// Pairs each control with the control it was reached from, so the search can return the
        /// parent of a match. The start control has a null parent.
        /// </summary>
        private struct QueuedControl
        {
            public readonly DependencyObject Control;
            public readonly DependencyObject Parent;

            public QueuedControl(DependencyObject control, DependencyObject parent)
            {
                Control = control;
                Parent = parent;
            }
        }

        /// <summary>
        /// maxLevel 1 tests only this control, and maxLevel 2 adds its visual children. If
        /// returnParentOfMatchingObject is set and this control itself matches, the result is null.
        /// </summary>
        public IWPFControlWrapper FindControlRecursively(WPFControlSearchRequest rq, int maxLevel = int.MaxValue, bool returnParentOfMatchingObject = false)
        {
            return PackageServices.CheckForAutoTestConnectionHang(() =>
            {
                var queue = new System.Collections.Generic.List<QueuedControl>
                {
                    new QueuedControl(_Control, null)
                };

                for (int level = 0; level < maxLevel && queue.Count > 0; level++)
                {
                    var newQueue = new System.Collections.Generic.List<QueuedControl>();
                    foreach (var item in queue)
                    {
                        if (rq.IsMatch(item.Control))
                            return Wrap(returnParentOfMatchingObject ? item.Parent : item.Control);
                        else
                        {
                            // Null visual children are skipped, so they never reach rq.IsMatch.
                            var child_count = VisualTreeHelper.GetChildrenCount(item.Control);
                            for (int i = 0; i < child_count; i++)
                            {
                                var child = VisualTreeHelper.GetChild(item.Control, i);
                                if (child != null)
                                    newQueue.Add(new QueuedControl(child, item.Control));
                            }
                        }
                    }

                    queue = newQueue;
                }
                return null;
            });
        }

        public string DumpControlTree()
        {
            return PackageServices.CheckForAutoTestConnectionHang(() =>
            {
                StringWriter sw = new StringWriter();
                DumpControlTree(sw, _Control, "");
                return sw.ToString();
            });
        }

        /// <summary>
        /// Prints one line per control, indented with one '.' per depth, for example "Button
        /// [AutomationID=ok] [Name=okButton]". Exceptions are not caught here, so a failure ends
        /// the whole dump.
        /// </summary>
        static void DumpControlTree(StringWriter sw, DependencyObject control, string indent)
        {
            var autoID = AutomationProperties.GetAutomationId(control);
            var name = (control as FrameworkElement)?.Name;
            string line = control.GetType().Name;
            if (!string.IsNullOrEmpty(autoID))
                line += " [AutomationID=" + autoID + "]";
            if (!string.IsNullOrEmpty(name))
                line += " [Name=" + name + "]";
            sw.WriteLine(indent + line);

            var child_count = VisualTreeHelper.GetChildrenCount(control);
            for (int i = 0; i < child_count; i++)
            {
                var child = VisualTreeHelper.GetChild(control, i);
                if (child != null)
                    DumpControlTree(sw, child, indent + ".");
            }
        }
        /// <summary>
        /// The array has one slot per visual child, and a slot stays null where GetChild returns
        /// null.
        /// </summary>
        public IWPFControlWrapper[] DirectChildren => PackageServices.CheckForAutoTestConnectionHang(() =>
        {
            var childCount = VisualTreeHelper.GetChildrenCount(_Control);
            var arr = new IWPFControlWrapper[childCount];
            for (int i = 0; i < childCount; i++)
                arr[i] = Wrap(VisualTreeHelper.GetChild(_Control, i));
            return arr;
        });
        public IWPFControlWrapper Parent => PackageServices.Execute(() => Wrap(VisualTreeHelper.GetParent(_Control)));

        /// <summary>
        /// Returns null for null. IWpfTextView objects get VsEditControl, and everything else gets
        /// the base wrapper.
        /// </summary>
        public static WPFControlWrapper Wrap(DependencyObject obj)
        {
            if (obj == null)
                return null;
            if (obj is IWpfTextView view)
                return new VsEditControl(obj, view);
            return new WPFControlWrapper(obj);
        }

        public IAutomationPeerWrapper GetAutomationPeer()
        {
            // The result is null when no peer is found, because AutomationPeerWrapper.Wrap maps
            // null to null.
            return PackageServices.CheckForAutoTestConnectionHang(() => AutomationPeerWrapper.Wrap(AutomationPeerSearchRequest.GetPeer(_Control)));
        }

        public class VsEditControl : WPFControlWrapper, IVsEditControlWrapper
        {
            IWpfTextView _View;

            public VsEditControl(DependencyObject control, IWpfTextView view) : base(control)
            {
                _View = view;
            }

            public string AllText => PackageServices.CheckForAutoTestConnectionHang(() => _View.TextBuffer.CurrentSnapshot.GetText());
            /// <summary>
            /// offset must lie within the current snapshot, or the SnapshotPoint constructor
            /// throws. The line is first scrolled to the top so that TextViewLines contains it. The
            /// line's viewport-relative origin is then converted to screen coordinates; for
            /// example, TextLeft 120 with ViewportLeft 100 gives x = 20 before PointToScreen. The
            /// rectangle covers the whole line's text, not one character.
            /// </summary>
            public Rect ScrollPositionIntoView(int offset)
            {
                return PackageServices.CheckForAutoTestConnectionHang(() =>
                {
                    _View.DisplayTextLineContainingBufferPosition(new SnapshotPoint(_View.TextBuffer.CurrentSnapshot, offset), 0, ViewRelativePosition.Top);
                    var line = _View.TextViewLines.GetTextViewLineContainingBufferPosition(new SnapshotPoint(_View.TextBuffer.CurrentSnapshot, offset));
                    var globalPoint = (_View as Visual).PointToScreen(new Point(line.TextLeft - _View.ViewportLeft, line.TextTop - _View.ViewportTop));
                    return new Rect(globalPoint.X, globalPoint.Y, line.TextWidth, line.TextHeight);
                });
            }
        }
    }
}
