/*
 * Supplies the fixed caption "View as Graph" through IValueSource2.
 */
using System.Windows;
public class GraphViewLabel : IValueSource2
{
    public string Caption
    {
        get
        {
            return "View as Graph";
        }
    }
    public GraphViewLabel()
    {
    }
}
