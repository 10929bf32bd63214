/*
 * Holds foreground/background brush pairs for colored text runs, indexed by the integer value of a
 * block-type enum, plus one extra pair used for selected text. The generic subclass sizes the
 * array from the enum's largest value, so every member has a slot, and looks pairs up by enum
 * value.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Theming;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	public class ColoredTextBlockBrushes
	{
		public readonly BrushPair[] BrushesByType;
		/// <summary>
		/// The presenter uses this pair when the item is selected, unless its SelectionForeground
		/// or SelectionBackground properties override it.
		/// </summary>
		public BrushPair SelectedColors;
		public readonly Type TypeEnum;

		public ColoredTextBlockBrushes(Type typeEnum, int brushCount)
		{
			this.TypeEnum = typeEnum;
			BrushesByType = new BrushPair[brushCount];
		}
		public struct BrushPair
		{
			public readonly Brush Foreground;
			public readonly Brush Background;
			/// <summary>
			/// This is left writable so it can be set in an initializer. The presenter draws text
			/// at opacity 1 - Transparency.
			/// </summary>
			public double Transparency;

			public BrushPair(Brush foreground, Brush background)
			{
				Foreground = foreground;
				Background = background;
				Transparency = 0;
			}

			/// <summary>
			/// The copy carries Transparency over, because the constructor resets it to zero.
			/// </summary>
			public BrushPair WithForeground(Brush newForeground) => new BrushPair(newForeground, Background) { Transparency = Transparency };
			public BrushPair WithBackground(Brush newBackground) => new BrushPair(Foreground, newBackground) { Transparency = Transparency };
		}
	}

	public class TypedColoredTextBlockBrushes<TEnum> : ColoredTextBlockBrushes where TEnum : struct, Enum
	{
		public TypedColoredTextBlockBrushes()
			: base(typeof(TEnum), ComputeMaxValue() + 1)
		{
		}

		private static int ComputeMaxValue()
		{
			// This returns the largest declared value. For example, members 0, 1 and 5 give 5,
			// which makes an array of 6 slots.
			return typeof(TEnum).GetFields(BindingFlags.Static | BindingFlags.Public).Select(v => Convert.ToInt32(v.GetValue(null))).Max();
		}

		public BrushPair GetBrushesForValue(TEnum kind)
		{
			// The lookup indexes by the enum's integer value.
			return BrushesByType.TryGet(Convert.ToInt32(kind));
		}
	}
}
