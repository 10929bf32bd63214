using System.Windows.Forms;

/// <summary>
/// A mouse event of a GraphView (part of its stand-in): the mouse event with the data coordinates
/// under the cursor, DataX and DataY.
/// </summary>
public class ViewerMouseEventArgs : MouseEventArgs
{
	public readonly double DataX;
	public readonly double DataY;

	public ViewerMouseEventArgs(MouseEventArgs args, double dataX, double dataY)
		: base(args.Button, args.Clicks, args.X, args.Y, args.Delta)
	{
		DataX = dataX;
		DataY = dataY;
	}
}
