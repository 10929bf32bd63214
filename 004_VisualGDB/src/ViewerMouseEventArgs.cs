using System.Windows.Forms;

/// <summary>
/// A mouse event of a GraphView (part of its stand-in): the mouse event with the data coordinates
/// under the cursor, X in f and Y in e.
/// </summary>
public class ViewerMouseEventArgs : MouseEventArgs
{
	public readonly double f;
	public readonly double e;

	public ViewerMouseEventArgs(MouseEventArgs args, double dataX, double dataY)
		: base(args.Button, args.Clicks, args.X, args.Y, args.Delta)
	{
		f = dataX;
		e = dataY;
	}
}
