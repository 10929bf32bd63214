/*
 * A tree node stands for one partition entry, fixed to an index at construction, and binds to an
 * entry only when that index matches and no subtype is registered for the entry's label. A nested
 * BrowseObject exposes offset and size settings for editing. MarkPartition and MoveItems both
 * fetch a builder over the entry's `b.j` name list, edit selected slots and write the full list
 * back through `b.l`. PartitionChangeHandler forwards two commands to the owner, passing the
 * entry's `i` values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

internal class PartitionNode : ds1, IProjectSettings, yg, xg1
{
    /// <summary>
    /// Set once from `entry.a1`. TryBind rejects any entry with a different index, so the node
    /// never rebinds to another partition.
    /// </summary>
    private int partitionIndex;

    public x61.a PartitionInfo{get;private set;}
    /// <summary>
    /// Uses the same `o` flag as IsActive to choose between the two TreeItemInfo values.
    /// </summary>
    public TreeItemInfo Status{get{return PartitionInfo.o ? TreeItemInfo.d : TreeItemInfo.c;}}
    public string Label{get{return PartitionInfo.m.i ?? "";}}
    public bool IsActive{get{return PartitionInfo.o;}}
    public object Data{get{return PartitionInfo;}}
    public PartitionNode(ua owner, x61.a entry, bool isReadOnly = false) : base(owner, isReadOnly)
    {
        e = owner;
        e_2 = zv.ImageIndex.Row;
        base.a_2 = new MakefilePath(String.Format("part://[{0}]", entry.a1));
        this.partitionIndex = entry.a1;
        // PartitionInfo is set only if TryBind accepts the entry; the result is not checked here.
        TryBind(entry);
        base.h_2 = new PartitionChangeHandler(this);
    }

    public override bool TryBind(object resource)
    {
        x61.a en = resource as x61.a;
        if (en == null || en.a1 != this.partitionIndex)
            return false;
        hu1 subtype = null;
        // The lookup runs only when both the label and `e.r` are non-null. Otherwise subtype stays
        // null and the entry counts as unclaimed.
        if (en.m.i != null && e.r != null)
            e.r.e.TryGetValue(en.m.i, out subtype);

        // An entry whose label matches a registered subtype is refused here. Derived classes can
        // change this by overriding IsUnclaimed.
        if (IsUnclaimed(subtype) == false)
            return false;

        PartitionInfo = en;
        // The display text falls back to "(unnamed)" when `g1` is null.
        string title = en.g1 ?? "(unnamed)";
        this.v = title;
        return true;
    }

    protected virtual bool IsUnclaimed(hu1 subtype)
    {
        if (subtype != null)
            return false;
        return true;
    }

    public override qx2 CreateDescriptor()
    {
        return new dc2(CreateBrowseObject(), base.c_4, "Partition Properties");
    }

    protected virtual BrowseObject CreateBrowseObject() { return new BrowseObject(this); }

    public virtual void MarkPartition(bool isLogical)
    {
        // Throws `x61.d` before any builder work when `b.c` is false.
        if (!PartitionInfo.b.c)
            throw new x61.d();
        bo1 builder = DialogService.DriverRegistry.c_6.c_2(PartitionInfo.b.j, -1, -1, ReparseRequestKind.c);
        string[] names = builder.d();
        int lidx = 0;
        for (int i = 0; i < names.Length; i++)
        {
            if (x61.o.a(PartitionInfo.b.j, i, names[i]).h == false)
                continue;
            if(lidx++ == PartitionInfo.a1)
            {
                builder.e(i, "#" + names[i]);
                break;
            }
        }
        // Reads the list again from the builder so the edited name is included.
        PartitionInfo.b.l(builder.d());
    }

    public virtual void Rename(string title)
    {
        PartitionInfo.n(title);
        this.v = title;
    }

    public void NotifyRenamed(string title)
    {
    }

    /// <summary>
    /// Returns `nw.e` if any item is not a PartitionNode; an empty source gives `nw.c`.
    /// </summary>
    public nw CheckForForeignItems(IEnumerable<yg> source)
    {
        if (source.Count(x => !(x is PartitionNode)) != 0)
            return nw.e;
        return nw.c;
    }

    /// <summary>
    /// Returns `nw.c` if at least one item is a PartitionNode; an empty sequence gives `nw.e`.
    /// </summary>
    public nw CheckPartitionItems(IEnumerable<yg> droppedItems)
    {
        if (droppedItems.Count(x => x is PartitionNode) != 0)
            return nw.c;
        return nw.e;
    }

    public void MoveItems(IEnumerable<yg> droppedItems, nw effect)
    {
        if (!PartitionInfo.b.c)
            throw new x61.d();

        bo1 builder = DialogService.DriverRegistry.c_6.c_2(PartitionInfo.b.j, -1, -1, ReparseRequestKind.c);
        string[] targetNames = builder.d();
        List<int> candidateIndices = new List<int>();
        for (int i = 0; i < targetNames.Length; i++)
        {
            if (x61.o.a(PartitionInfo.b.j, i, targetNames[i]).h == false)
                continue;
            candidateIndices.Add(i);
        }
        // The number of accepted lines must equal the number of entries in `b.m`, or it throws
        // before anything is written.
        if (candidateIndices.Count != PartitionInfo.b.m.Length)
            throw new Exception("Unexpected partition count");

        // Snapshot of the accepted names taken before any slot is overwritten, so later writes
        // never read a name that has already moved.
        string[] sourceNames = candidateIndices.ArraySelect(i => targetNames[i]);
        int[] draggedIndices = droppedItems.OfType<PartitionNode>().ArraySelect(x => x.PartitionInfo.a1);

        int insertionPoint = PartitionInfo.a1;
        List<int> originalIndices = new List<int>();
        // Dragged indices are inserted ahead of the target position and the rest keep their order.
        // With 4 partitions, dragged [3] and target 1, this gives [0,3,1,2].
        for(int i = 0; i<PartitionInfo.b.m.Length;i++)
        {
            if (i == insertionPoint)
                originalIndices.AddRange(draggedIndices);
            if(!draggedIndices.Contains(i))
                originalIndices.Add(i);
        }
        
        // The count grows when a dragged index is duplicated or outside 0 to Length-1, since it is
        // added at the insertion point but never skipped.
        if (originalIndices.Count != PartitionInfo.b.m.Length)
            throw new Exception("Invalid target partition count");

        // Accepted slot `i` receives the name that was at position `originalIndices[i]`.
        for (int i = 0; i < originalIndices.Count; i++)
            builder.e(candidateIndices[i], sourceNames[originalIndices[i]]);

        PartitionInfo.b.l(builder.d());
    }

    /// <summary>
    /// Every property reads through to the node's current PartitionInfo, so a rebind is reflected
    /// at once.
    /// </summary>
    public class BrowseObject
    {
        private readonly PartitionNode _Item;

        public BrowseObject(PartitionNode embeddedResourceItem)
        {
            _Item = embeddedResourceItem;
        }

        private x61.a Entry
        {
            get { return _Item.PartitionInfo; }
        }

        [p71("Offset", null)]
        public string Offset
        {
            get { return Entry.s; }
            // A null parse result or any exception is passed to `Logger.r` and swallowed, which
            // leaves the entry unchanged.
            set 
            {
                try
                {
                    ulong? size = SizeParser.f(value);
                    if (size == null)
                        throw new Exception("Invalid offset value.");
                    // The parsed `ulong` is narrowed to `int` before it is stored.
                    Entry.c((int)size.Value);
                    
                }
                catch(Exception ex)
                {
                    Logger.r(ex);
                }

            }
        }

        [p71("Offset is Fixed", null)]
        public bool OffsetIsFixed
        {
            // The offset counts as fixed when `m.j` is non-null.
            get { x61.o m = Entry.m; return m.j != null; }
            set
            {
                // Does nothing when the requested state equals the current one.
                if (value == OffsetIsFixed)
                    return;
                try
                {
                    if (value)
                    {
                        // Fixing needs `i.j` to be set and stores `i.f` as the offset. Unfixing
                        // passes null to `c`.
                        if (!Entry.i.j)
                            throw new Exception("Unknown partition offset. Build the project first");
                        Entry.c((int)Entry.i.f);
                    }
                    else
                    {
                        Entry.c(null);
                    }
                }
                catch(Exception ex)
                {
                    Logger.r(ex);
                }
            }
        }

        [p71("Type", null)]
        public lb1 Type
        {
            get { return Entry.d; }
        }

        [p71("Subtype", null)]
        public lb1 Subtype
        {
            get { return Entry.q; }
        }

        [p71("Size", null)]
        public string Size
        {
            get { return Entry.v; }
            // Same parse-and-log pattern as Offset, but stores through `eal`.
            set
            {
                try
                {
                    ulong? size = SizeParser.f(value);
                    if (size == null)
                        throw new Exception("Invalid size value.");
                    Entry.eal((int)size.Value);

                }
                catch (Exception ex)
                {
                    Logger.r(ex);
                }
            }
        }
    }

    protected class PartitionChangeHandler : cg3
    {
        private readonly PartitionNode node;

        public PartitionChangeHandler(PartitionNode node)
        {
            this.node = node;
        }
        public object HandledKind { get { return yp2.e2; } }

        /// <summary>
        /// Only the two listed `yp2` commands are acted on, by passing the entry's `i.f` and `i.i`
        /// to the owner's `v`. Other commands are ignored.
        /// </summary>
        public virtual void ApplyChange(ic2 sender, object command)
        {
            if(command  is yp2)
                switch((yp2)command)
                {
                    case yp2.PK_CMD_ID_ADD_INSTALLATION_PACKAGES_SECONDARY_MENU:
                    case yp2.PK_CMD_ID_ADD_INSTALLATION_PACKAGES_SECONDARY_MENU2:
                        this.node.e.v((yp2)command, node.PartitionInfo.i.f, node.PartitionInfo.i.i);
                        return;

                }
        }

        public virtual bool? IsEditable(object command)
        {
            if (command is yp2)
                switch ((yp2)command)
                {
                    case yp2.PK_CMD_ID_ADD_INSTALLATION_PACKAGES_SECONDARY_MENU:
                    case yp2.PK_CMD_ID_ADD_INSTALLATION_PACKAGES_SECONDARY_MENU2:
                        return true;

                }
            // Null means no answer for commands this handler does not cover.
            return null;
        }
    }
}
