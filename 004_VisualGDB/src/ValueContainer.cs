/*
 * A child collection over a fixed array of data nodes, keeping the caller's array as given and
 * always reporting itself expandable.
 */
using System;

public class ValueContainer : ChildCollection
{
    private readonly DataNode[] _children;

    public ValueContainer(DataNode[] children) { _children = children; }

    public DataNode[] Children => _children;

    public bool? IsExpandable => true;

    public event EventHandler<ChildrenChangedArgs> ChildrenChanged;
}
