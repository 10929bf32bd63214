/*
 * Provides four tree browsers, for class hierarchies, call hierarchies, symbol usages and method
 * overrides. Each is a TreeBrowserBase subclass that differs only in its query and per-node
 * settings. LoadHierarchy asks bl.h6 for the matching TreeQueryKind, throws when the expected part
 * of the result is null, and hands the result to e to get the root nodes and items. FetchNodes
 * returns further nodes for an id, IsRelevantSymbol limits which cursor kinds the browser accepts,
 * and GetNodeFlags tags each node with the tree type and marks some.
 */
using System;
using Microsoft.VisualStudio.TextManager.Interop;

internal class DerivedClassesBrowser : TreeBrowserBase
{
    public DerivedClassesBrowser(LanguageServices services, SnippetExecutor executor, IVsTextView view) : base(services, executor, view)
    {
    }

    /// <summary>
    /// Two actions, one per direction, each pairing an icon with a menu label and its bracketed
    /// text.
    /// </summary>
    public override BrowserModels.r1[] ContextActions
    {
        get
        {
            return new BrowserModels.r1[]
            {
                new TreeBrowserBase.ActionEntry(CppLanguageService.Properties.Resources.down16, "Show derived classes", "[derived classes]"),
                new TreeBrowserBase.ActionEntry(CppLanguageService.Properties.Resources.up16, "Show base classes", "[base classes]")
            };
        }
    }

    protected override void LoadHierarchy(out TreeResult result, out TreeResult.c.e.a[] nodes, out BrowserModels.a[] items)
    {
        result = bl.h6(TreeQueryKind.ClassHierarchy, true);
        // Only result.d is checked here; each browser checks the member for its own query.
        if (result.d == null)
            throw new Exception("Failed to extract class hierarchy");
        nodes = e(result, out items);
    }

    /// <summary>
    /// A non-zero direction reads nodes through i.d.f. Direction 0 reads through i.d.a only in
    /// local-only mode and yields null otherwise.
    /// </summary>
    protected override TreeResult.c.e.a[] FetchNodes(uint id, int direction)
    {
        if (direction != 0)
            return i.d.f(id);
        if (bl.h4.g6.Indexing.Search.TreeBrowserLocalOnlyMode)
            return i.d.a(id);
        return null;
    }

    protected override bool IsRelevantSymbol(SymbolQuery query)
    {
        CursorKind kind = query.e;
        if (kind == CursorKind.Class || kind == CursorKind.ClassTemplate)
            return true;
        return false;
    }

    /// <summary>
    /// Nodes at level 0 are marked in addition to the class tree flag.
    /// </summary>
    protected override NodeFlags GetNodeFlags(int level, BrowserModels.a node)
    {
        NodeFlags flags = NodeFlags.ClassTree;
        if (level == 0)
            flags |= NodeFlags.Marked;
        return flags;
    }
}

internal class CallHierarchyBrowser : TreeBrowserBase
{
    public CallHierarchyBrowser(LanguageServices services, SnippetExecutor executor, IVsTextView view) : base(services, executor, view)
    {
    }

    public override BrowserModels.r1[] ContextActions
    {
        get
        {
            // The "{0}" in each text is a format placeholder, unlike the fixed texts of the other
            // browsers.
            return new BrowserModels.r1[]
            {
                new TreeBrowserBase.ActionEntry(CppLanguageService.Properties.Resources.call_in, "Show callers", "[calls to {0}]"),
                new TreeBrowserBase.ActionEntry(CppLanguageService.Properties.Resources.call_out, "Show callees", "[calls from {0}]")
            };
        }
    }

    protected override void LoadHierarchy(out TreeResult result, out TreeResult.c.e.a[] nodes, out BrowserModels.a[] items)
    {
        result = bl.h6(TreeQueryKind.CallHierarchy, true);
        if (result.u == null)
            throw new Exception("Failed to extract call hierarchy");
        nodes = e(result, out items);
    }

    protected override TreeResult.c.e.a[] FetchNodes(uint id, int direction)
    {
        if (direction != 0)
            return i.u.f(id);
        if (bl.h4.g6.Indexing.Search.TreeBrowserLocalOnlyMode)
            return i.u.a(id);
        return null;
    }

    /// <summary>
    /// Gives the same result as IsCallKind; the usage browser calls this name.
    /// </summary>
    public static bool IsCallRelated(CursorKind kind)
    {
        return IsCallKind(kind);
    }

    /// <summary>
    /// Constructors, destructors and the listed function and method kinds count as calls.
    /// Prototypes such as FunctionPrototype and MethodPrototype do not.
    /// </summary>
    public static bool IsCallKind(CursorKind kind)
    {
        switch (kind)
        {
            case CursorKind.Constructor:
            case CursorKind.Function:
            case CursorKind.Method:
            case CursorKind.StaticMethod:
            case CursorKind.Destructor:
            case CursorKind.FunctionTemplate:
            case CursorKind.VirtualMethod:
            case CursorKind.PureVirtualMethod:
            case CursorKind.OverrideMethod:
                return true;
            default:
                return false;
        }
    }

    protected override bool IsRelevantSymbol(SymbolQuery query)
    {
        return IsCallRelated(query.e);
    }

    protected override NodeFlags GetNodeFlags(int level, BrowserModels.a node)
    {
        NodeFlags flags = NodeFlags.CallTree;
        if (level == 0)
            flags |= NodeFlags.Marked;
        return flags;
    }
}

internal class UsageTreeBrowser : TreeBrowserBase
{
    public UsageTreeBrowser(LanguageServices services, SnippetExecutor executor, IVsTextView view) : base(services, executor, view)
    {
    }

    public override BrowserModels.r1[] ContextActions
    {
        get
        {
            // No direction actions are offered for the usage tree.
            return null;
        }
    }

    protected override void LoadHierarchy(out TreeResult result, out TreeResult.c.e.a[] nodes, out BrowserModels.a[] items)
    {
        result = bl.h6(TreeQueryKind.UsageTree, true);
        if (result.w == null)
            throw new Exception("Failed to extract use tree");
        nodes = e(result, out items);
    }

    /// <summary>
    /// Children already in i.w.d are returned first. Ids not found there go to i.w.a, and only in
    /// local-only mode. Direction is ignored.
    /// </summary>
    protected override TreeResult.c.e.a[] FetchNodes(uint id, int direction)
    {
        TreeResult.c.e node;
        if (i.w.d.TryGetValue(id, out node))
            return node.d;
        if (bl.h4.g6.Indexing.Search.TreeBrowserLocalOnlyMode)
            return i.w.a(id);
        return null;
    }

    protected override bool IsRelevantSymbol(SymbolQuery query)
    {
        // Variables, fields and parameters are accepted, as well as every call kind.
        switch (query.e)
        {
            case CursorKind.GlobalVariable:
            case CursorKind.Field:
            case CursorKind.StaticField:
            case CursorKind.LocalVariable:
            case CursorKind.StaticVariable:
            case CursorKind.Parameter:
                return true;
            default:
                return CallHierarchyBrowser.IsCallRelated(query.e);
        }
    }

    /// <summary>
    /// A call node is marked when its kind is not a call, such as a variable. Any other NodeItem is
    /// marked only when its j flags lack Marked, and left unmarked when they have it.
    /// </summary>
    protected override NodeFlags GetNodeFlags(int level, BrowserModels.a node)
    {
        NodeFlags flags = NodeFlags.UsageTree;
        if (node is TreeNodes.CallNode callNode)
        {
            if (!CallHierarchyBrowser.IsCallRelated(callNode.f))
                flags |= NodeFlags.Marked;
        }
        else if (node is TreeBrowserBase.NodeItem item && (item.j & NodeFlags.Marked) == 0)
            flags |= NodeFlags.Marked;
        return flags;
    }

    /// <summary>
    /// Call roots start marked; other roots do not.
    /// </summary>
    protected override NodeFlags GetRootFlags(CursorKind kind)
    {
        if (CallHierarchyBrowser.IsCallRelated(kind))
            return NodeFlags.UsageTree | NodeFlags.Marked;
        return NodeFlags.UsageTree;
    }
}

internal class OverrideTreeBrowser : TreeBrowserBase
{
    public OverrideTreeBrowser(LanguageServices services, SnippetExecutor executor, IVsTextView view) : base(services, executor, view)
    {
    }

    public override BrowserModels.r1[] ContextActions
    {
        get
        {
            return new BrowserModels.r1[]
            {
                new TreeBrowserBase.ActionEntry(CppLanguageService.Properties.Resources.down16, "Show overriding methods", "[overriding methods in derived classes]"),
                new TreeBrowserBase.ActionEntry(CppLanguageService.Properties.Resources.up16, "Show overridden methods", "[overridden methods in base classes]")
            };
        }
    }

    protected override void LoadHierarchy(out TreeResult result, out TreeResult.c.e.a[] nodes, out BrowserModels.a[] items)
    {
        result = bl.h6(TreeQueryKind.OverrideTree, true);
        if (result.l == null)
            throw new Exception("Failed to extract override tree");
        nodes = e(result, out items);
    }

    protected override TreeResult.c.e.a[] FetchNodes(uint id, int direction)
    {
        if (direction != 0)
            return i.l.f(id);
        if (bl.h4.g6.Indexing.Search.TreeBrowserLocalOnlyMode)
            return i.l.a(id);
        return null;
    }

    /// <summary>
    /// Only virtual, pure virtual and override methods can be browsed.
    /// </summary>
    protected override bool IsRelevantSymbol(SymbolQuery query)
    {
        CursorKind kind = query.e;
        if (kind == CursorKind.VirtualMethod || kind == CursorKind.PureVirtualMethod || kind == CursorKind.OverrideMethod)
            return true;
        return false;
    }

    /// <summary>
    /// Level 0 nodes are marked, as in the class and call trees.
    /// </summary>
    protected override NodeFlags GetNodeFlags(int level, BrowserModels.a node)
    {
        NodeFlags flags = NodeFlags.OverrideTree;
        if (level == 0)
            flags |= NodeFlags.Marked;
        return flags;
    }
}
