/*
 * Shows a build target's framework extension as a tree node, choosing its display text u and icon
 * k2 from the extension's runtime type and routing context-menu actions to the host. The
 * constructor calls ConfigureDisplay, which binds the extension to field c. Later calls refresh
 * the node only if the new target's extension has the same a value, so a node stays tied to one
 * extension. BspCommandHandler reads the same c to decide which BuildAction values are enabled,
 * and passes it, with the target b, to methods on Host.i.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Embedded.CMake;
using VisualGDB.CMakeClient;

partial class BspItem : ProjectItemBase
{
    /// <summary>
    /// Yields null unless c is set and its c.u is a bi3.f; the result is that extension's d.
    /// </summary>
    public BSPEngine.LoadedBSP LoadedBsp => (((bi3.k)this.c)?.c?.u as bi3.f)?.d;
    /// <summary>
    /// Hides the base member: here it is true only for a bi3.f extension, whereas
    /// base.IsDeviceSource tests flag b on a bi3.k extension.
    /// </summary>
    public new bool IsDeviceSource => this.c is bi3.f;
    public bool IsTestFramework => this.c is bi3.l;
    public bool IsStandalone => (this.c as bi3.f)?.i == true;

    protected n01 Host => (n01)p1;
    public BspItem(n01 host, wt.BuildTarget target) : base(host, target, true)
    {
        ConfigureDisplay(target);
    }

    protected override SourceItemBase.CommandHandlerBase CreateCommandHandler() => new BspCommandHandler(this);

    protected override bool IsAlwaysVisible => true;

    public override bool ConfigureDisplay(object source)
    {
        var extension = (source as wt.BuildTarget)?.u as bi3.j;

        // Once c is bound, a source whose extension has a different a leaves the node unchanged. A
        // source with no bi3.j extension passes only when c.a is null.
        if (this.c != null && (extension?.a != this.c?.a))
            return false;

        // c is kept even if the base call below then returns false.
        this.c = extension;

        if (!base.ConfigureDisplay(source))
            return false;

        // bi3.g extensions get a fixed icon and text and skip the suffix step below.
        if (base.b.u is bi3.g)
        {
            k2 = CMakeImageIndex.IXVIRO32CubeMX;
            u = "IXVIRO32CubeMX Files";
        }
        else
        {
            // Text choice: "Core" for bi3.f; a bi3.l uses its a.Name or "Test Framework"; anything
            // else uses d.UserFriendlyName, then c, then the current u.
            if (IsDeviceSource)
                u = "Core";
            else if (c is bi3.l testFramework)
                u = testFramework.a?.Name ?? "Test Framework";
            else
                u = c.d?.UserFriendlyName ?? c.c ?? u;

            // Uses the base flag, not the hiding IsDeviceSource, to append the ProjectItemBase.c
            // suffix to the rebuilt text.
            if (base.IsDeviceSource && u != null)
                u += ProjectItemBase.c;
            k2 = IsTestFramework ? CMakeImageIndex.UnitTest : CMakeImageIndex.Chip;
        }

        return true;
    }

    protected override void AddExtraSources(ref IEnumerable<TreeItem> items)
    {
        base.AddExtraSources(ref items);
        // The filter runs after the base has added its extra items, so any wt.LinkItem among those
        // is removed too; only bi3.l extensions keep link items.
        if (!IsTestFramework)
            items = items.Where(item => !(item is wt.LinkItem));
    }


    public override g06 Category => g06.d;
    public override bool IsEditable => false;
    public override void RemoveReference(bool deleteFiles) => Host.i.h(base.b, this.c);

    protected partial class BspCommandHandler : ItemCommandHandler
    {
        public BspCommandHandler(BspItem item) : base(item)
        {
            this.a = item;
        }

        /// <summary>
        /// Does not consult the base handler, so actions the base handles, such as p2 and x, get
        /// null here. t1 and g also need fd4.b(fd4.a.m, false), and u2 and a1 defer to dbp.v5.o_2_2
        /// with opposite flags.
        /// </summary>
        public override bool? QueryCommandState(object command)
        {
            switch (command)
            {
                case BuildAction action:
                    switch (action)
                    {
                        case BuildAction.o:
                            return true;
                        case BuildAction.t1:
                            return this.a.c.b == EmbeddedFrameworkType.BSP && fd4.b(fd4.a.m, false);
                        case BuildAction.g:
                            return this.a.c is bi3.h && fd4.b(fd4.a.m, false);
                        case BuildAction.i:
                            return !(this.a.c is bi3.f);
                        case BuildAction.k1:
                            return this.a.c is bi3.g;
                        case BuildAction.u2:
                            return dbp.v5.o_2_2(e, false, null);
                        case BuildAction.a1:
                            return dbp.v5.o_2_2(e, true, null);
                        case BuildAction.g1:
                            return this.a.c is bi3.l;
                    }
                    break;
                case CompileUnitKind.l:
                    return true;
            }

            return null;
        }

        /// <summary>
        /// t1, g and i call Host.i and return without the base handler. k1 and g1 run their host
        /// call and then fall through to base.ExecuteCommand, as every other command does.
        /// </summary>
        public override void ExecuteCommand(ICommandSource context, object command)
        {
            if (command is BuildAction action)
            {
                switch (action)
                {
                    case BuildAction.t1:
                        this.a.Host.i.r(this.a.b, this.a.c);
                        return;
                    case BuildAction.g:
                        this.a.Host.i.c(this.a.b, this.a.c);
                        return;
                    case BuildAction.i:
                        this.a.Host.i.c1(this.a.b, this.a.c);
                        return;
                    case BuildAction.k1:
                        this.a.Host.e(true, this.a.b);
                        break;
                    case BuildAction.g1:
                        this.a.Host.i.u(this.a.b);
                        break;
                }
            }

            base.ExecuteCommand(context, command);
        }
    }
}
