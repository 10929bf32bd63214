/*
 * Builds the Raspberry Pi group node of a Pico SDK CMake project. After the base filter runs, the
 * first configuration the subsystem recognizes as a Pico SDK project is moved from the
 * configuration array into the item list. The node's command handler sends tree commands to the
 * subsystem.
 */
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.CodeModel;
using VisualGDB.CMakeClient;

// Group-level node that pulls the Pico SDK targets out of the regular target list.
internal class RaspberryPiFolder : ProjectItem2
{
    public RaspberryPiFolder(PicoSDKProjectSubsystem ctx, ProjectModel2 cfg) : base(ctx, cfg)
    {
        IconIndex = VisualGDB.CMakeClient.CMakeImageIndex.RaspberryPi;
    }

    protected override void FilterTargets(List<IIdentifiable> d, ProjectModel2 c, Dictionary<string, VirtualFolderObject> b, ref ProjectModel2.CMakeConfig[] a)
    {
        base.FilterTargets(d, c, b, ref a);

        // Only the first match is moved; any further Pico SDK configurations stay in the array.
        ProjectModel2.CMakeConfig _group = a.FirstOrDefault((s) => PicoSDKProjectSubsystem.IsPicoSdkProject(s));
        if (_group != null)
        {
            // Rebuilds the array without that entry, so it is not listed twice.
            a = a.Where((s) => (s != _group)).ToArray();
            d.Add(_group);
        }
    }

    protected override CommandHandlerBase CreateCommandHandler(CMakeProject a)
    {
        return new ProjectBrowseObject(a);
    }

    protected class ProjectBrowseObject : CommandHandlerBase
    {
        public ProjectBrowseObject(CMakeProject a) : base(a) { }

        public override bool? QueryCommandState(object a)
        {
            if (a is ProjectTreeCommand)
            {
                ProjectTreeCommand af = (ProjectTreeCommand)a;
                // Every ProjectTreeCommand goes to the SDK subsystem, which decides availability; other
                // command types use the base handler.
                return ((PicoSDKProjectSubsystem)Project).CanRunCommand(af, null);
            }
            return base.QueryCommandState(a);
        }

        public override void ExecuteCommand(ICommandSource a, object b)
        {
            if (b is ProjectTreeCommand)
            {
                ProjectTreeCommand af = (ProjectTreeCommand)b;
                ((PicoSDKProjectSubsystem)Project).ExecuteCommand(af, null);
                // Returns here so the base handler does not run the same command as well.
                return;
            }
            base.ExecuteCommand(a, b);
        }
    }
}
