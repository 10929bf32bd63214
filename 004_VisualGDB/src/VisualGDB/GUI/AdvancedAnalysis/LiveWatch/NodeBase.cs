namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// A row of a live watch tree.
    /// </summary>
    public abstract class NodeBase : GridItem
    {
        protected NodeBase(string name) : base(name)
        {
        }
    }
}
