/*
 * Builds an outline node whose children are created once, in the constructor, from declaration.f,
 * and whose name is a postfix listing those children's user-friendly names in angle brackets.
 * GetChildNodes returns that cached list.
 */
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;
using ZalmeZa.SymbolIndexes;
using MeldeTia.Tools;
using System.Collections.Generic;

public class GenericTypeNode : w65
{
    private zm1 context;
    private a51 declaration;
    private List<qw3> children;

    public GenericTypeNode(qw3 parent, zm1 context, a51 declaration) : base(parent, context, default(LocalVisitableNodeName), GeneralizedSymbolType.None, IndexableNameSubtype.None)
    {
        this.context = context;
        this.declaration = declaration;
        Flags |= SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.InlineChildren | SemanticOutlineNodeFlags.ExportedAtomically | SemanticOutlineNodeFlags.MatchUsingChildrenIDs 
                | SemanticOutlineNodeFlags.PassThroughForPersistentIDs;
        
        // This must come after the declaration assignment because Children reads it, and the list
        // built here is reused afterwards.
        children = Children;
        // Children named T and U give "<T,U>", and no children give "<>".
        string namePostfix = "<" + string.Join(",", children.ArraySelect(x => x.Name.UserFriendlyName)) + ">";
        this.p(new LocalVisitableNodeName(null, namePostfix, VisitableNameFlags.None, null));
    }

    public override bool IsExpandable
    {
        get { return true; }
    }

    public override aa3 BuildQuote(yz4 a)
    {
        // Requests for quote kind e are served as kind d, and all other kinds pass through
        // unchanged.
        if (a == yz4.e)
            a = yz4.d;
        return base.BuildQuote(a);
    }

    protected override List<qw3> GetChildNodes()
    {
        return children;
    }

    List<qw3> Children
    {
        get
        {
            List<qw3> result = new List<qw3>();
            foreach (a51.b member in declaration.f)
            {
                // Each member yields exactly one child, in declaration order, and it is an le2
                // only when c.k is false and a is true.
                if (!member.c.k && member.a)
                    result.Add(new le2(this, member));
                else
                    result.Add(new xp2(this, member, false));
            }
            return result;
        }
    }
}
