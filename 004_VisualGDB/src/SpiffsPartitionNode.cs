using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;

/// <summary>
/// Project root node; its children are built from the project tree rather than from the item alone,
/// and hold the sketch, libraries and the flash file-system partition.
/// </summary>
internal class SpiffsPartitionNode : f51
{
    private readonly uf3 Project;

    public SpiffsPartitionNode(uf3 project, zw2 item)
        : base(project, item, true, true)
    {
        this.Project = project;
        // Runs the base refresh on the item before the command handler exists, so the handler is
        // attached to an already initialised node.
        c_4_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(item);
        IsExpandable = true;
        CommandHandler = new SpiffsCommandHandler(project, item);
    }

    protected override ChildNode[] CreateChildNodes()
    {
        List<ChildNode> children = new List<ChildNode>();
        // Children are only built when the root is an rd; for any other root the node shows no
        // children.
        var root = k.p;
        if (root is rd)
        {
            if ((root as rd).a != null)
                children.Add(new rm2(root as rd, (root as rd).a, true));
            // Library entries are filtered to non-null kc values whose j flag is false, then
            // ordered by name, with a null name sorted as an empty string so ordering never
            // throws.
            children.Add(new jt1(
                (from kv in k.p.e.n.Values select new hy3<ib1.d, kc>(kv, kv.f as kc))
                .Where(kv => kv.f != null && !kv.f.j)
                .OrderBy(kv => kv.f.k?.Name ?? "")
                .Select(entry => new rm2(root as rd, entry.e, false)).ToArray()));

            if ((root as rd).g != null)
                children.Add(new xc3((root as rd).g));

            // A failure to build the partition node is logged and swallowed so the rest of the
            // tree still appears.
            try
            {
                var summary = ((uf3)x).t1();
                // The partition node is only added when the summary has an e value, so projects
                // without a partition show no such node.
                if (summary.e != null)
                {
                    var spiffsItem = new ni3(summary);
                    // Registered with the tree before being added to the list.
                    x.b3<jb1, ImageCatalog.ImageIndex, pg2>(spiffsItem, true);
                    children.Add(spiffsItem);
                }
            }
            catch (Exception ex)
            {
                Logger.c2.g(ex, "failed to create SPIFFS node");
            }
        }
        return children.ToArray();
    }

    protected override bool ShouldIncludeItem(BackendTreeBase<jb1, ImageCatalog.ImageIndex, pg2>.c1 aItem)
    {
        // Only items accepted by uf3.g are shown under this node.
        if (uf3.g(aItem))
            return true;

        return false;
    }

    protected override IEnumerable<ChildNode> LoadChildNodes(IEnumerable<BackendTreeBase<jb1, ImageCatalog.ImageIndex, pg2>.TargetNode> dependencies)
    {
        // Dependencies are keyed by relative path, with null paths mapped to an empty string; on
        // duplicate keys the later entry overrides the earlier one.
        var keyedDependencies = dependencies.ToOverridingDictionary(GetAssetRelativePath, VirtualSourceFolder.PathComparer.Instance);
        // Sketch folder children come first; every remaining keyed dependency is appended after
        // them.
        return ((x as uf3).o.RootSketchFolder.CreateBackendObjectRecursively(x, k, keyedDependencies, null).Children as IEnumerable<ChildNode>).Concat(keyedDependencies.Values.Cast<ChildNode>());
    }

    protected override object CreateBrowseObject()
    {
        return new BrowseObjectImpl(Project, this);
    }

    private class SpiffsCommandHandler : f51.c
    {
        private readonly uf3 Project;

        public SpiffsCommandHandler(uf3 project, pg2 item)
            : base(project, item, (ViewItemKind?)null)
        {
            this.Project = project;
        }

        public override System.Nullable<bool> c_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(object aSender)
        {
            if (aSender is q31)
            {
                q31 aCommand = (q31)aSender;
                // Claims the w1 command and the p1, r1 and h2 buttons; everything else falls
                // through to the base handler.
                if (aCommand == q31.w1)
                    return true;
            }
            if (aSender is ViewItemKind)
            {
                ViewItemKind aButton = (ViewItemKind)aSender;
                if (aButton == ViewItemKind.p1 || aButton == ViewItemKind.r1 || aButton == ViewItemKind.h2)
                    return true;
            }
            return base.c_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(aSender);
        }

        public override void e_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(ChangeContext args, object aSender)
        {
            if (aSender is q31)
            {
                q31 aCommand = (q31)aSender;
                if (aCommand == q31.w1)
                {
                    Project.k.k();
                    return;
                }
            }
            if (aSender is ViewItemKind)
            {
                ViewItemKind aButton = (ViewItemKind)aSender;
                switch (aButton)
                {
                    case ViewItemKind.p1:
                        Project.i(true);
                        return;
                    case ViewItemKind.r1:
                        Project.n1_2();
                        return;
                    case ViewItemKind.h2:
                        Project.k.m();
                        return;
                }
            }
            base.e_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(args, aSender);
        }
    }

    private class BrowseObjectImpl : f51.BrowseObject
    {
        private readonly uf3 _ArduinoProject;

        public BrowseObjectImpl(uf3 project, f51 item)
            : base(project, item)
        {
            _ArduinoProject = project;
        }

        public bool GroupSourcesByTypes
        {
            get
            {
                return _Project.o2.GroupSourcesByTypes;
            }
            set
            {
                // Skipping unchanged values avoids a needless tree rebuild through o1_2_2_2.
                if (_Project.o2.GroupSourcesByTypes == value)
                    return;

                _Project.o2.GroupSourcesByTypes = value;
                _Project.o1_2_2_2();
            }
        }

        public bool GroupSourcesByPaths
        {
            get
            {
                return _Project.o2.GroupSourcesByPaths;
            }
            set
            {
                if (_Project.o2.GroupSourcesByPaths == value)
                    return;

                _Project.o2.GroupSourcesByPaths = value;
                _Project.o1_2_2_2();
            }
        }
    }

    private string GetAssetRelativePath(BackendTreeBase<jb1, ImageCatalog.ImageIndex, pg2>.TargetNode obj)
    {
        // Returns an empty string instead of null so the value can serve as a dictionary key.
        return x.l_2_2_2_2(obj) ?? "";
    }
}
