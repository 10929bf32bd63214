/*
 * Builds splitter-joined path strings and name arrays by walking a PathSegment's parent chain, and
 * defines a PathNode subclass that can keep its children in insertion order. When that list
 * exists, AddChild and RemoveChild update the base node first and then mirror the change into the
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public static class PathExtensions
{
    public static string ToPathString(this PathSegment s, char splitter = '/')
    {
        var p = s.parent;
        string prefix = p == null ? null : ToPathString(p, splitter);
        // An empty prefix adds no leading splitter, so parent "a" and name "b" give "a/b".
        if (!string.IsNullOrEmpty(prefix))
            return string.Format("{0}{1}{2}", prefix, splitter, s.name);
        return s.name;
    }

    public static string[] GetSegments(this PathSegment s)
    {
        var res = new List<string>();
        while(s != null)
        {
            // Segments with a null name add nothing to the result.
            if (s.name != null)
                res.Add(s.name);
            s = s.parent;
        }
        // Names were collected leaf first, so reversing puts the root first.
        res.Reverse();
        return res.ToArray();
    }
}

/// <summary>
/// A path node that can keep an ordered list of its children
/// </summary>
public class GroupNode : PathNode
{
    private readonly List<PathSegment> subsections;

	protected override PathNode CloneEmpty()
	{
        // The copy keeps the ordering choice but none of the children.
        return new GroupNode(subsections != null);
	}

    public override IEnumerable<PathSegment> Children { get { return subsections ?? base.Children; } }

    /// <summary>
    /// Creates a new GroupNode object
    /// </summary>
    /// <param name="canEnum">Whether the children are kept in a list</param>
    /// <param name="name">Name of the node</param>
    public GroupNode(bool canEnum, string name = null)
        : base(name)
    {
	    if (canEnum) subsections = new List<PathSegment>();
    }

	/// <summary>
	/// The cast throws if the resolved node is not a GroupNode.
	/// </summary>
	public GroupNode GetChild(string path) { return (GroupNode)Resolve(path); }

    protected override void AddChild(string key, PathSegment obj)
    {
        base.AddChild(key, obj);
        subsections?.Add(obj);
    }

    public override void RemoveChild(string name, PathSegment value)
    {
        base.RemoveChild(name, value);
        subsections?.Remove(value);
    }

    public void Attach(string name, PathSegment s)
    {
		if (subsections == null)
			Write(name, s, Mode.Set);
		else
		{
	        // The segment is added to the list and parented here only when Write returns an object
	        // other than s.
	        if (Write(name, s, Mode.CanMerge) != s)
			{
				subsections.Add(s);
				s.SetParent(this, name);
			}
		}
    }

    protected List<PathSegment> GetChildren() { return subsections; }
}
