using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Abstractions
{
	/// <summary>
	/// A drawing layer that mouse input passes through to the elements below it.
	/// </summary>
	public class PortableSimpleControlInvisibleToHitTest : PortableSimpleControl
	{
		public PortableSimpleControlInvisibleToHitTest()
		{
			IsHitTestVisible = false;
		}

		protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) => null;
	}
}
