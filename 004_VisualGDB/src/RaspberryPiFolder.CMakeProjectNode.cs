/// <summary>
/// CMake project node with the Raspberry Pi icon. After the base load, it moves the first entry
/// that satisfies cr.e out of firstMatches and onto the end of path. Its command handler sends
/// every CommandId to the host's cr methods z and x.
/// </summary>
internal class RaspberryPiFolder : CMakeProjectNode
{
    public RaspberryPiFolder(cr host, wt project)
        : base(host, project)
    {
        k2 = VisualGDB.CMakeClient.CMakeImageIndex.RaspberryPi;
    }

    protected override void OnItemsLoaded(System.Collections.Generic.List<TreeItem> path, wt startFolder, System.Collections.Generic.Dictionary<string, ZalmeZa.CodeModel.VirtualFolderObject> existingPaths, ref wt.ProjectSourceEntry[] firstMatches)
    {
        base.OnItemsLoaded(path, startFolder, existingPaths, ref firstMatches);

        // Only the first entry accepted by cr.e is moved; later entries that also satisfy it stay
        // in firstMatches.
        wt.ProjectSourceEntry special = System.Linq.Enumerable.FirstOrDefault<wt.ProjectSourceEntry>(firstMatches, fld => cr.e(fld));
        if (special != null)
        {
            // Filtering by reference removes every occurrence of that one object, even if it
            // appears more than once.
            firstMatches = System.Linq.Enumerable.ToArray<wt.ProjectSourceEntry>(System.Linq.Enumerable.Where<wt.ProjectSourceEntry>(firstMatches, fld => (object)fld != (object)special));
            path.Add(special);
        }
    }

    protected override ProjectCommandHandler CreateCommandHandler(ProjectHost host)
    {
        return new RaspberryPiBrowseObject(host);
    }

    protected class RaspberryPiBrowseObject : CMakeProjectNode.ProjectCommandHandler
    {
        public RaspberryPiBrowseObject(ProjectHost host)
            : base(host)
        {
        }

        public override System.Nullable<bool> QueryCommandState(object command)
        {
            if (command is CommandId)
            {
                CommandId id = (CommandId)command;
                // Every CommandId is answered by z, so the base never sees one; the cast through
                // object throws InvalidCastException if dbp is not a cr.
                return ((cr)(object)this.dbp).z(id, null);
            }

            return base.QueryCommandState(command);
        }

        public override void InvokeCommand(ICommandSource context, object command)
        {
            if (command is CommandId)
            {
                CommandId id = (CommandId)command;
                ((cr)(object)this.dbp).x(id, null);
                // Returning after x stops the base from also invoking the same CommandId.
                return;
            }

            base.InvokeCommand(context, command);
        }
    }
}
