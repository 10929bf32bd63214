/*
 * Lets a remote test driver walk a WPF visual tree through VisualTreeHelper. It can count and
 * fetch children, search breadth-first, dump the tree as text, get the parent, and switch to the
 * node's automation peer. Wrap turns any node that is also an IWpfTextView into VsEditControl.
 * That wrapper adds reading the editor's buffer text and finding the screen rectangle of a text
 * offset. All tree and editor access runs inside AppHost.Invoke.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using VisualGDB.AutoTests;
using System.IO;
using MeldeTia.Tools;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text.Formatting;

namespace VisualGDB
{
    /// <summary>
    /// Exposes a WPF visual-tree node to a remote test driver. Tree access runs through
    /// AppHost.Invoke.
    /// </summary>
    public class WPFControlWrapper : RemoteObjectWithLease, IWPFControlWrapper
    {
        private DependencyObject _Control;

        public WPFControlWrapper(DependencyObject control)
        {
            _Control = control;
        }

        public int ChildrenCount => AppHost.Invoke(() => VisualTreeHelper.GetChildrenCount(_Control));

        /// <summary>
        /// Builds a WPFControlWrapper directly instead of going through Wrap, so a text-view child
        /// comes back here without the VsEditControl members.
        /// </summary>
        public IWPFControlWrapper GetChild(int index) => AppHost.Invoke(() =>
       {
           var n = VisualTreeHelper.GetChild(_Control, index);
           if (n == null)
               return null;
           return new WPFControlWrapper(n);
       }
        );


        struct QueuedControl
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
        /// Same breadth-first rules as the automation-peer search: maxLevel counts the starting
        /// node's level, and the shallowest, first-found match wins.
        /// </summary>
        public IWPFControlWrapper FindControlRecursively(WPFControlSearchRequest rq, int maxLevel = int.MaxValue, bool returnParentOfMatchingObject = false)
        {
            return AppHost.Invoke(() =>
            {
                var queue = new List<QueuedControl> { new QueuedControl(_Control, null) };

                for (int i = 0; i < maxLevel && queue.Count > 0; i++)
                {
                    var nextLevel = new List<QueuedControl>();
                    foreach (var q in queue)
                    {
                        if (rq.IsMatch(q.Control))
                            return Wrap(returnParentOfMatchingObject ? q.Parent : q.Control);

                        // Children are queued only from nodes that did not match, since a match
                        // returns at once.
                        int count = VisualTreeHelper.GetChildrenCount(q.Control);
                        for (int j = 0; j < count; j++)
                        {
                            var child = VisualTreeHelper.GetChild(q.Control, j);
                            if (child != null)
                                nextLevel.Add(new QueuedControl(child, q.Control));
                        }
                    }
                    queue = nextLevel;
                }
                return null;
            });
        }

        public string DumpControlTree() => AppHost.Invoke(() =>
          {
              var sw = new StringWriter();
              DumpControlTree(sw, _Control, "");
              return sw.ToString();
          }
        );

        /// <summary>
        /// Each line holds the type name, followed by the AutomationId and Name when they are
        /// non-empty; a Button one level down with AutomationId "ok" prints ".Button
        /// [AutomationID=ok]". Unlike the peer dump, there is no try/catch, so an exception ends
        /// the whole dump.
        /// </summary>
        static void DumpControlTree(StringWriter sw, DependencyObject control, string indent)
        {
            string aid = AutomationProperties.GetAutomationId(control);
            string cname = (control as FrameworkElement)?.Name;
            string name = control.GetType().Name;
            if (!string.IsNullOrEmpty(aid))
                name += " [AutomationID=" + aid + "]";
            if (!string.IsNullOrEmpty(cname))
                name += " [Name=" + cname + "]";

            sw.WriteLine(indent + name);
            int count = VisualTreeHelper.GetChildrenCount(control);
            for (int j = 0; j < count; j++)
            {
                var child = VisualTreeHelper.GetChild(control, j);
                if (child != null)
                    DumpControlTree(sw, child, indent + ".");
            }
        }

        /// <summary>
        /// The array is sized to the child count, and a null child stays as a null slot; the
        /// automation-peer version drops nulls instead.
        /// </summary>
        public IWPFControlWrapper[] DirectChildren => AppHost.Invoke(() =>
       {
           int count = VisualTreeHelper.GetChildrenCount(_Control);
           var result = new IWPFControlWrapper[count];
           for (int i = 0; i < count; i++)
               result[i] = Wrap(VisualTreeHelper.GetChild(_Control, i));
           return result;
       }
    );

        /// <summary>
        /// This uses AppHost.Invoke, where the other members use Execute.
        /// </summary>
        public IWPFControlWrapper Parent => AppHost.Invoke(() => Wrap(VisualTreeHelper.GetParent(_Control)));

        /// <summary>
        /// Null gives null, and a node that is also an IWpfTextView gets the editor wrapper.
        /// </summary>
        public static WPFControlWrapper Wrap(DependencyObject obj)
        {
            if (obj == null)
                return null;
            var view = obj as Microsoft.VisualStudio.Text.Editor.IWpfTextView;
            if (view != null)
                return new VsEditControl(obj, view);
            return new WPFControlWrapper(obj);
        }

        /// <summary>
        /// Returns null when no automation peer is found for the control.
        /// </summary>
        public IAutomationPeerWrapper GetAutomationPeer() => AppHost.Invoke(() => AutomationPeerWrapper.Wrap(AutomationPeerSearchRequest.GetPeer(_Control)));

        public class VsEditControl : WPFControlWrapper, IVsEditControlWrapper
        {
            private Microsoft.VisualStudio.Text.Editor.IWpfTextView _View;
            public VsEditControl(DependencyObject control, Microsoft.VisualStudio.Text.Editor.IWpfTextView view) : base(control)
            {
                _View = view;
            }

            /// <summary>
            /// Reads the snapshot that is current at the moment of the call.
            /// </summary>
            public string AllText => AppHost.Invoke(() => _View.TextBuffer.CurrentSnapshot.GetText());

            /// <summary>
            /// The line must be scrolled into view first, because TextViewLines covers only
            /// formatted, visible lines. An offset outside the snapshot makes the SnapshotPoint
            /// constructor throw.
            /// </summary>
            public Rect ScrollPositionIntoView(int offset) => AppHost.Invoke(() =>
          {
              _View.DisplayTextLineContainingBufferPosition(new Microsoft.VisualStudio.Text.SnapshotPoint(_View.TextBuffer.CurrentSnapshot, offset), 0, Microsoft.VisualStudio.Text.Editor.ViewRelativePosition.Top);
              var line = _View.TextViewLines.GetTextViewLineContainingBufferPosition(new Microsoft.VisualStudio.Text.SnapshotPoint(_View.TextBuffer.CurrentSnapshot, offset));
              // Line coordinates are relative to the view, so the viewport offsets are subtracted
              // before PointToScreen. For example, TextLeft 120 with ViewportLeft 100 gives x = 20
              // within the view.
              var pt = (_View as Visual).PointToScreen(new Point(line.TextLeft - _View.ViewportLeft, line.TextTop - _View.ViewportTop));
              return new Rect(pt.X, pt.Y, line.TextWidth, line.TextHeight);
          }
            );


        }


    }

}
