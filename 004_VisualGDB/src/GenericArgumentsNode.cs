/*
 * Models a generic argument list as a composite outline node whose children are built once in the
 * constructor and cached for GetChildNodes. Its display name is derived from those children, so
 * child creation must come before renaming; children named A and B give "<A,B>".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Parsing.SemanticOutline;

public class GenericArgumentsNode : pr5
{
    public override bool IsComposite { get { return true; } }
    public GenericArgumentsNode(p7 parent, ys5 source, ti2 argumentList) : base(parent, source, new LocalVisitableNodeName(), ZalmeZa.Tools.GeneralizedSymbolType.None, ZalmeZa.SymbolIndexes.IndexableNameSubtype.None)
    {
        this.b = source;
        f = argumentList;
        Flags |= SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.InlineChildren | SemanticOutlineNodeFlags.ExportedAtomically | SemanticOutlineNodeFlags.MatchUsingChildrenIDs | SemanticOutlineNodeFlags.PassThroughForPersistentIDs;
        a_ = CreateChildNodes();
        // Names are joined with commas and no spaces; an empty argument list yields "<>".
        string quotedName = "<" + string.Join(",", a_.ArraySelect(node => node.Name.UserFriendlyName)) + ">";
        this.a(new LocalVisitableNodeName(null, quotedName, VisitableNameFlags.None, null));
    }
    public override hj3 BuildQuote(qo4 mode)
    {
        // Mode d is passed on as f; every other mode reaches the base unchanged.
        if (mode == qo4.d)
            mode = qo4.f;
        return base.BuildQuote(mode);
    }
    protected override List<p7> GetChildNodes()
    {
        return a_;
    }
    List<p7> CreateChildNodes()
    {
        List<p7> result = new List<p7>();
        foreach (var argument in f.f)
        {
            // Arguments with b set and e.c clear become qt4 nodes; all others become e32 nodes.
            if (!argument.e.c && argument.b)
                result.Add(new qt4(this, argument));
            else
                result.Add(new e32(this, argument, false));
        }
        return result;
    }

}
