/*
 * Shared base for project tree nodes built from a build target. It prunes source files that the
 * target's extension, or a DUMMY_SOURCE_FILE setting, excludes. It adds extension-specific extra
 * children and marks device-source nodes by appending suffix c to their text. Its
 * ItemCommandHandler enables j2, c1 and x for ordinary nodes and p2 for device-source ones, and
 * sends them to Host.i with the item e.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.CMakeClient;

partial class ProjectItemBase : SourceItemBase
{
    public ProjectItemBase(ProjectHost host, wt.BuildTarget target, bool flag = false) : base(host, target, flag)
    {
    }

    /// <summary>
    /// True only when the target's extension is a bi3.k with flag b set; subclasses may hide this
    /// with their own test.
    /// </summary>
    protected bool IsDeviceSource => (base.b?.u as bi3.k)?.b == true;

    protected override void FilterArms(ref HierarchyBase<ProjectHost, CMakeImageIndex, wt.BuildTarget>.HierarchyItem[] items)
    {
        base.FilterArms(ref items);

        bi3.k extension;

        // Paths go through ux1.p on both sides and are compared ignoring case, so an entry in
        // extension.a removes the item with that file even when the case differs. Items with a
        // null i are dropped as well.
        if (items != null && (extension = base.b.u as bi3.k)?.a != null)
        {
            var excludedPaths = extension.a.Select(entry => ux1.p(entry.d.m)).ToHashSet2(StringComparer.InvariantCultureIgnoreCase);
            items = items.ArrayWhere(item => item.i != null && !excludedPaths.Contains(ux1.p(item.i)));
        }

        bi3.b framework;

        if ((framework = base.b.u as bi3.b)?.c != null)
        {
            // Removes each item for which ux1.i(item.i, framework.c) holds, and items with a null
            // i.
            items = items.ArrayWhere(item => item.i != null && !ux1.i(item.i, framework.c));
        }

        // When the host's a_14 lookup has a DUMMY_SOURCE_FILE value, items matching it through
        // ux1.i are removed.
        var dummySourceFile = p1.a_14?.a_2("DUMMY_SOURCE_FILE");

        if (dummySourceFile != null)
        {
            items = items.ArrayWhere(item => !ux1.i(item.i, dummySourceFile));
        }
    }


    protected override void AddExtraSources(ref IEnumerable<TreeItem> items)
    {
        base.AddExtraSources(ref items);

        bi3.k extension;
        // Device-source nodes discard all children, including those the base added. Otherwise an
        // ht3 holding the extension's a list is appended.
        if (IsDeviceSource)
            items = new TreeItem[0];
        else if ((extension = base.b.u as bi3.k)?.a != null)
            items = items.AppendSlow(new ht3(base.b, extension.a));

        // This test is independent of the one above, so a device-source node with a bi3.b
        // extension still ends with one dn1 child.
        if (base.b.u is bi3.b framework)
        {
            items = items.AppendSlow(new dn1(base.b, base.b, framework));
        }
    }

    public override bool ConfigureDisplay(object source)
    {
        if (!base.ConfigureDisplay(source))
            return false;

        if (u != null && IsDeviceSource)
            u = u + c;

        return true;
    }

    protected override SourceItemBase.CommandHandlerBase CreateCommandHandler() => new ItemCommandHandler(this);
    protected partial class ItemCommandHandler : SourceItemBase.CommandHandlerBase
    {
        public ItemCommandHandler(ProjectItemBase item) : base(item)
        {
            this.c = item;
        }

        n01 Host => (n01)dbp;
        public override bool? QueryCommandState(object command)
        {
            if (command is BuildAction action)
            {
                switch (action)
                {
                    case BuildAction.j2:
                    case BuildAction.c1:
                    case BuildAction.x:
                        // These three and p2 are complementary: each node has either the three or
                        // p2 enabled, never both.
                        return !c.IsDeviceSource;
                    case BuildAction.p2:
                        return c.IsDeviceSource;
                }
            }

            return base.QueryCommandState(command);
        }

        public override void ExecuteCommand(ICommandSource context, object command)
        {
            if (command is BuildAction action)
            {
                switch (action)
                {
                    case BuildAction.p2:
                        Host.i.e1(e, true, null);
                        return;
                    case BuildAction.x:
                        Host.i.e1(e, false, null);
                        return;
                    case BuildAction.j2:
                        Host.i.e(e);
                        break;
                    case BuildAction.c1:
                        Host.i.d1(e);
                        break;
                }
            }

            base.ExecuteCommand(context, command);
        }
    }
}
