/*
 * Carries a token type and a brush field that event handlers can read or replace.
 */
using System;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public class ComputeTokenBrushEventArgs : EventArgs
	{
		public IColorMappable TokenType;

		public Brush Brush;

		public ComputeTokenBrushEventArgs(IColorMappable tokenType, Brush brush)
		{
			TokenType = tokenType;
			Brush = brush;
		}
	}
}
