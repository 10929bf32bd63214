/*
 * Groups a text color pair and a System.Drawing font that style an output window.
 */
using GalleRio.CppEngine;
using System.Drawing;

namespace GalleRio.CppEngine
{
	public struct OutputWindowVisualSettings
	{
		public ColorPair TextColors;
		public Font Font;
	}
}
