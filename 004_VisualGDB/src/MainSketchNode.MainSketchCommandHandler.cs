using System;
using System.Collections.Generic;
using System.Linq;

internal class MainSketchNode : x63, sg
{
    private readonly uf3 Project;
    private readonly bool IsMainSketch;

    public MainSketchNode(uf3 project, BackendTreeBase<jb1, ImageCatalog.ImageIndex, pg2>.TargetNode item, bu3 container)
        : base(project, item, container)
    {
        this.Project = project;

        // Main-sketch status is fixed at construction; the refresh check below rejects the node
        // once it changes, so a new node gets built.
        this.IsMainSketch = project.f(project.o.MainSketchFile, item.i);
        if (IsMainSketch)
            NodeImage = ImageCatalog.ImageIndex.File_Arduino_Main;

        CommandHandler = new MainSketchCommandHandler(this);
    }

    object sg.SourceItem { get { return a; } }

    public override bool c_4_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(object args)
    {
        // Returning false on a mismatch forces a node rebuild, which updates the icon and the
        // command state.
        if (Project != null && Project.f(Project.o.MainSketchFile, a.i) != IsMainSketch)
            return false;

        return base.c_4_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(args);
    }

    public yu ComputeCheckState(IEnumerable<sg> items)
    {
        // Returns e when every item is a MainSketchNode, including when the list is empty; any
        // other node gives a.
        if (items.Count(item => !(item is MainSketchNode)) == 0)
            return yu.e;

        return yu.a;
    }

    private class MainSketchCommandHandler : jr2
    {
        private readonly MainSketchNode Node;

        public MainSketchCommandHandler(MainSketchNode aSketchItem)
        {
            this.Node = aSketchItem;
        }

        public object b_10_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2
        {
            get { return null; }
        }

        public void e_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(ChangeContext args, object aSender)
        {
            if (aSender is ViewItemKind)
            {
                ViewItemKind aButton = (ViewItemKind)aSender;
                if (aButton == ViewItemKind.c2)
                {
                    // Marking is offered only on files that are not already the main sketch.
                    if (!Node.IsMainSketch)
                        (Node.x as uf3)?.f1(Node.a.i);
                }
            }
        }

        public System.Nullable<bool> c_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(object aSender)
        {
            if (aSender is ViewItemKind)
            {
                ViewItemKind aButton = (ViewItemKind)aSender;
                if (aButton == ViewItemKind.c2)
                {
                    if (!Node.IsMainSketch)
                        return true;
                }
            }
            // Null leaves the decision to other handlers instead of disabling the button.
            return null;
        }
    }
}
