/*
 * Tree node for a target whose extension is shown as a package. It binds to one bi3.j extension in
 * field a and labels itself "targetName (extensionName)". It uses the Package icon, which the
 * constructor sets after ConfigureDisplay. Its handler enables o, g, i and CompileUnitKind.l, and
 * routes g and i to Host.i with the target b and the extension a.
 */
using VisualGDB;
using VisualGDB.CMakeClient;

partial class PackageItem : ProjectItemBase
{
    /// <summary>
    /// Same lookup as BspItem.LoadedBsp, but through field a.
    /// </summary>
    public BSPEngine.LoadedBSP LoadedBsp => (((bi3.k)a)?.c?.u as bi3.f)?.d;
    protected n01 Host => (n01)p1;
    public PackageItem(n01 host, wt.BuildTarget target) : base(host, target, true)
    {
        ConfigureDisplay(target);
        k2 = CMakeImageIndex.Package;
    }

    protected override SourceItemBase.CommandHandlerBase CreateCommandHandler() => new PackageCommandHandler(this);

    protected override bool IsAlwaysVisible => true;

    public override bool ConfigureDisplay(object source)
    {
        var extension = (source as wt.BuildTarget)?.u as bi3.j;

        // A target whose extension has a different a is refused. The stored extension is replaced
        // even if the base call then fails.
        if (this.a != null && (extension?.a != this.a?.a))
            return false;

        this.a = extension;

        if (!base.ConfigureDisplay(source))
            return false;

        // Example: a target named "app" whose extension has no d but c "pkg" becomes "app (pkg)";
        // a null target name yields " (pkg)".
        var name = this.a.d?.UserFriendlyName ?? this.a.c ?? u;
        u = (source as wt.BuildTarget)?.a1?.name + " (" + name + ")";
        return true;
    }

    public override g06 Category => g06.d;
    public override bool IsEditable => true;

    protected partial class PackageCommandHandler : ItemCommandHandler
    {
        public PackageCommandHandler(PackageItem item) : base(item)
        {
            this.a = item;
        }

        public override bool? QueryCommandState(object command)
        {
            switch (command)
            {
                case BuildAction action:

                    // Only o, g and i are enabled; other actions get null without asking the base
                    // handler.
                    if (action == BuildAction.o || action == BuildAction.g || action == BuildAction.i)
                        return true;
                    break;
                case CompileUnitKind kind:
                    if (kind == CompileUnitKind.l)
                        return true;
                    break;
            }

            return null;
        }
        public override void ExecuteCommand(ICommandSource context, object command)
        {
            switch (command)
            {
                case BuildAction action:
                    switch (action)
                    {
                        case BuildAction.g:
                            this.a.Host.i.c(this.a.b, this.a.a);
                            return;
                        case BuildAction.i:
                            this.a.Host.i.c1(this.a.b, this.a.a);
                            return;
                    }
                    break;
            }

            base.ExecuteCommand(context, command);
        }
    }
}
