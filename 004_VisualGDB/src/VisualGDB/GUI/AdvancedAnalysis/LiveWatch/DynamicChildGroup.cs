namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// A row that stands for children loaded on request (a range of a large array); the host is told
    /// when they are loaded.
    /// </summary>
    public class DynamicChildGroup : NodeBase
    {
        public DynamicChildGroup(string name) : base(name)
        {
        }
    }
}
